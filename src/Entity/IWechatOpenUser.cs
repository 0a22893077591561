namespace DRALAVAN.Lib.Identity.Organ.Entity;

/// <summary>
/// 微信开放平台用户
/// </summary>
public interface IWechatOpenUser
{
    /// <summary>
    /// The unionid shared across one WeChat open platform account's apps.
    /// </summary>
    string WechatUnionId { get; set; }
}
