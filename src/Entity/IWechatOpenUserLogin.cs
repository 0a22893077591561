/*
 * Login with an extra provider key; OrganUserLogin implements it.
 */
namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 微信开放平台用户登录
/// </summary>
public interface IWechatOpenUserLogin
{
    string ProviderAlterKey { get; set; }
}
