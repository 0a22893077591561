/*
 * Read-only contract for identity settings: user filters, lockout and EULA values, default tenant,
 * password rules, JWT issuing and validation parameters, and per-login redirection entries. Every
 * member is a getter only.
 */
namespace DRALAVAN.Lib.Identity.Organ.Configuration
{
    public interface IOrganIdentityOptions<TUser> where TUser : class
    {
        OrganUserFilterOption UserFilters { get; }
        bool EnsurePhoneNumberConfirmation { get; }
        long LockoutTime { get; }
        int EulaVersion { get; }
        bool EnableLoginRedirectionWithTenant { get; }
        
        string DefaultTenant { get; }
        string DefaultAffman { get; }
        bool PasswordRequireNonAlphanumeric { get; }
        bool PasswordRequireUppercase { get; }
        bool PasswordRequireLowercase { get; }
        bool PasswordRequireDigit { get; }
        int PasswordRequiredLength { get; }
        int PasswordRequiredUniqueChars { get; }

        bool EnableJWtAuthentication { get; }
        string JwtIssuerSigningKey { get; }
        string JwtEncryptionKey { get; }
        string JwtAudience { get; }
        string JwtIssuer { get; }
        bool JwtValidateIssuer { get; }
        bool JwtValidateAudience { get; }
        bool EnableJwtEncryption { get; }
        /// <summary>
        /// Token lifetime in seconds, kept as a long like LockoutTime.
        /// </summary>
        long JwtExpiresInSeconds { get; }
        
        /// <summary>
        /// There is no setter, but the returned List is mutable, so callers can still add or remove
        /// entries.
        /// </summary>
        List<LoginParameterRedirectionConfig> LoginParameters { get;  }
    }
}
