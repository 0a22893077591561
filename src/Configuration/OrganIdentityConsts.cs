namespace DRALAVAN.Lib.Identity.Organ.Configuration
{
    /// <summary>
    /// Claim types and table names shared by the token issuer and the model. Changing a table name
    /// here does not rename the mapping in OrganUserIdentityDbContext, which uses its own literals.
    /// </summary>
    public class OrganIdentityConsts
    {
        /// <summary>
        /// The default jwt issuer signing key.
        /// </summary>
        public const string DefaultJwtIssuerSigningKey = "YOUR_JWT_ISSUER_SIGNING_KEY";

        /// <summary>
        /// The default jwt encrytion key.
        /// </summary>
        public const string DefaultJwtEncryptionKey = "YOUR_JWT_ENCRYPTION_KEY";

        /// <summary>
        /// JWT身份上下文数据中的所属区域
        /// </summary>
        public const string IdentityTenantClaim = "APP_USER_TENANT";

        /// <summary>
        /// JWT身份上下文数据中默认孕婴档案
        /// </summary>
        public const string IdentityUserDefaultInfantClaim = "APP_DEFAULT_INFANT";

        /// <summary>
        /// JWT身份上下文数据中默认孕婴档案名称
        /// </summary>
        public const string IdentityUserDefaultInfantNameClaim = "APP_DEFAULT_INFANT_NAME";

        /// <summary>
        /// JWT身份上下文数据中用户的显示昵称
        /// </summary>
        public const string IdentityUserNickNameClaim = "APP_USER_NICKNAME";

        /// <summary>
        /// JWT身份上下文数据中用户拥有的App应用
        /// </summary>
        public const string IdentityUserOwnedAppClaim = "OWNED_APP";

        /// <summary>
        /// JWT身份上下文数据中用户默认的组织部门的Id。
        /// </summary>
        public const string IdentityUserDefaultOrganClaim = "APP_DEFAULT_ORGAN";

        /// <summary>
        /// JWT身份上下文数据中用户默认的组织部门的名称
        /// </summary>
        public const string IdentityUserDefaultOrganNameClaim = "APP_DEFAULT_ORGAN_NAME";

        /// <summary>
        /// Uses the standard OAuth "scope" claim name rather than the App prefix, so other token
        /// consumers can read it.
        /// </summary>
        public const string IdentityUserAppAuthorizeScopeClaim = "scope";

        /// <summary>
        /// IdentityUser/OrganIdentityUser在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserTable = "AppUser";

        /// <summary>
        /// IdentityRole/OrganIdentityRole在数据库中对应的表名。
        /// </summary>
        public const string IdentityRoleTable = "AppRole";

        /// <summary>
        /// IdentityUserRole/OrganIdentityUserRole在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserRoleTable = "AppUserRole";

        /// <summary>
        /// IdentityUserClaim/OrganIdentityUserClaim在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserClaimTable = "AppUserClaim";

        /// <summary>
        /// IdentityUserLogin/OrganIdentityUserLogin在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserLoginTable = "AppUserLogin";

        /// <summary>
        /// IdentityUserToken/OrganIdentityUserToken在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserTokenTable = "AppUserToken";

        /// <summary>
        /// IdentityRoleClaim/OrganIdentityRoleClaim在数据库中对应的表名。
        /// </summary>
        public const string IdentityRoleClaimTable = "AppRoleClaim";

        /// <summary>
        /// IdentityUserInfant在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserInfantTable = "AppInfant";

        /// <summary>
        /// OrganIdentityUserExtendInfo在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserExtendInfoTable = "AppUserExtends";

        /// <summary>
        /// UserOgran在数据库中对应的表名。
        /// </summary>
        public const string IdentityUserOrganTable = "AppUserOrgan";

        /// <summary>
        /// Must match ConfigureOrganUserClass, which hardcodes the same name.
        /// </summary>
        public const string IdentityUserOrganClassTable = "AppUserClass";

        /// <summary>
        /// 默认的jwt访问Token过期时间，7200秒，2小时。
        /// </summary>
        public const long DefaultJwtTokenExpiresIn = 7200;

    }
}
