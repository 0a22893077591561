namespace DRALAVAN.Lib.Identity.Organ;

public static class OrganIdentityDefaults
{
    /// <summary>
    /// The login provider under which WeChat app logins are stored.
    /// </summary>
    public const string Organ_Scheme_Wechat_App = "WeChatApp";
}
