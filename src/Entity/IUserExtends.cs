/*
 * Key-value extension record for a user, implemented by OrganIdentityUserExtendInfo with long
 * keys.
 */
namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 用户扩展信息
/// </summary>
public interface IUserExtends<TKey> where TKey : IEquatable<TKey>
{
    TKey UserId { get; set; }
    string ExtType { get; set; }
    string ExtValue { get; set; }
    string ExtValueAppend { get; set; }
}
