/*
 * Gathers the settings that drive account sign-in, password rules and JWT issuing and validation
 * into one object. Because it implements IOrganIdentityOptions<OrganIdentityUser>, IJwtOption and
 * IAudienceConfig, the same instance can be handed to any code that asks for one of those
 * interfaces. Most values have defaults, so a partly filled configuration still yields a usable
 * object. For example, JwtExpiresInSeconds starts at the shared constant of 7200 seconds.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;

namespace DRALAVAN.Lib.Identity.Organ.Configuration
{
    /// <summary>
    /// 身份认证系统配置项，包括Account身份认证的数据库设计，认证流程参数，身份Token声明和过期时间等。
    /// </summary>
    public class OrganIdentityOptions : IOrganIdentityOptions<OrganIdentityUser>, IJwtOption, IAudienceConfig
    {
        #region Account认证管理相关


        /// <summary>
        /// 用户身份认证管理相关的数据查询过滤器，例如Email验证，忽略掉全局Query Filter，锁定用户判断等。
        /// </summary>
        public OrganUserFilterOption UserFilters { get; set; }
        /// <summary>
        /// 连续密码错误X分钟后，临时锁定账户X分钟。
        /// </summary>
        public long LockoutTime { get; set; } = 5;
        /// <summary>
        /// 是否确保用户在进行PasswordSignNotLockout登录前，已经验证了手机号，不配置或配置None则忽略。
        /// </summary>
        public bool EnsurePhoneNumberConfirmation { get; set; }

        /// <summary>
        /// 当前用户的最新Eula（End User Licence Agreement）协议的版本，此值会大于0。
        /// </summary>
        public int EulaVersion { get; set; }


        /// <summary>
        /// 是否强制要求登录成功后必须携带雇员参数。
        /// </summary>
        public bool EnableLoginRedirectionWithTenant { get; set; } = true;

        /// <summary>
        /// 默认的雇员邮编。
        /// </summary>
        public string DefaultTenant { get; set; } = "";

        /// <summary>
        /// 默认的孕婴档案。
        /// </summary>
        public string DefaultAffman { get; set; } = "";

        /// <summary>
        /// 当前选择使用OAuth2V2接口。
        /// </summary>
        public bool UseWechatProviderV2 { get; set; }

        /// <summary>
        /// 默认的账户名称，该账户指的是appsett中配置的微信小程序AppId
        /// </summary>
        public string DefaultAppName { get; set; } = "default";


        #region PasswordOptions

        /// <summary>
        /// 要求密码至少多长的不包含Puncuation的字串
        /// </summary>
        public bool PasswordRequireNonAlphanumeric { get; set; }
        /// <summary>
        /// 要求密码至少多长的包含大写字母字串
        /// </summary>
        public bool PasswordRequireUppercase { get; set; }
        /// <summary>
        /// 要求密码至少多长的包含小写字母字串
        /// </summary>
        public bool PasswordRequireLowercase { get; set; }
        /// <summary>
        /// 要求密码至少多长的包含数字字串
        /// </summary>
        public bool PasswordRequireDigit { get; set; }

        /// <summary>
        /// 要求密码至少多长的字串
        /// </summary>
        public int PasswordRequiredLength { get; set; } = 6;
        /// <summary>
        /// 要求密码至少几个不相同的字符
        /// </summary>
        public int PasswordRequiredUniqueChars { get; set; }

        /// <summary>
        /// 启用JWT登陆通道
        /// </summary>
        public bool EnableJWtAuthentication { get; set; }

        #endregion
        #endregion

        #region JWT Identity Configuration
        /// <summary>
        /// JWT身份访问过期时间，单位：秒。
        /// </summary>
        public long JwtExpiresInSeconds { get; set; } = OrganIdentityConsts.DefaultJwtTokenExpiresIn;


        /// <summary>
        /// Marked obsolete in favour of JwtAudiences. Nothing in this class copies its value into
        /// that list, so a value set only here does not appear in JwtAudiences.
        /// </summary>
        [Obsolete("请使用JwtAudiences赋值")]
        public string JwtAudience { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so enumerating it without setting it first
        /// yields no audiences instead of throwing.
        /// </summary>
        public IEnumerable<string> JwtAudiences { get; set; } = new List<string>();

        /// <summary>
        /// Has no default, so it stays null until configuration supplies an issuer.
        /// </summary>
        public string JwtIssuer { get; set; }

        /// <summary>
        /// 签发的JWT中身份标识和密码签名的段，避免Token被篡改。WebAPI收到Token时使用此密钥进行解密验证签名。
        /// </summary>
        public string JwtIssuerSigningKey { get; set; } = OrganIdentityConsts.DefaultJwtIssuerSigningKey;
        /// <summary>
        /// JWT构建加密后的身份认证凭据时接收方必须匹配的加密段，一部分JWT中身份标识的密码可能被其他互联网系统加密过了（确认是哪个系统加密的，比如多系统间的单点登陆），因此OrganIdentity会优先用这个JWTEncryptionKey对加密的密文进行解密，
        /// 然后再用JWTIssuerSigningKey对身份标识数据进行盐值验证。
        /// </summary>
        public string JwtEncryptionKey { get; set; } = OrganIdentityConsts.DefaultJwtEncryptionKey;
        /// <summary>
        /// 是否验证JWT发布者是否匹配要求。
        /// </summary>
        public bool JwtValidateIssuer { get; set; }
        /// <summary>
        /// 是否验证JWT的接收者是否匹配要求。
        /// </summary>
        public bool JwtValidateAudience { get; set; }
        /// <summary>
        /// 是否对JWT进行加密。加密后JWT凭据信息中的登陆标识和密码将被加密，无法从Token明文中解密省出所有的身份凭据信息。
        /// </summary>
        public bool EnableJwtEncryption { get; set; }
        #endregion

        /// <summary>
        /// Starts empty, so no login parameters apply unless some are configured.
        /// </summary>
        public List<LoginParameterRedirectionConfig> LoginParameters { get; set; } = new List<LoginParameterRedirectionConfig>();
    }

    /// <summary>
    /// Pairs a login parameter name with the value to use when that parameter is not supplied.
    /// </summary>
    public class LoginParameterRedirectionConfig
    {
        public string Key { get; set; }
        /// <summary>
        /// Keeps the lower-case v in its name. Anything that sets or reads it by name must use this
        /// exact spelling.
        /// </summary>
        public string Defaultvalue { get; set; }
    }
}
