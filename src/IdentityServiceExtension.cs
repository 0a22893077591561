/*
 * Registers the organ identity stack on an IServiceCollection. It adds a pooled SQL Server user
 * context with an audit interceptor and WeChat external sign-in, using one of two provider
 * implementations chosen by a settings flag. It also adds optional JWT bearer validation, ASP.NET
 * Core Identity with the organ store, managers and claims factory, one authorization policy, and
 * cookie settings. AddAppIdentity reads the ExtendIdentitySettings section once at registration,
 * so the flags decide which services exist and the lambdas use that snapshot. AddOrganManager
 * registers the organization context, unit of work and manager only if absent. AddRequestParameter
 * builds the login redirect's query string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using DRALAVAN.Lib.Authentication.OAuth2.Wechat;
using DRALAVAN.Lib.Data.Extension;
using DRALAVAN.Lib.Identity.Organ.Configuration;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using DRALAVAN.Lib.Identity.Shared;
using DRALAVAN.Lib.Data.UnitOfWork;
using DRALAVAN.Lib.Authentication.OAuth2.Weixin;

namespace DRALAVAN.Lib.Identity.Organ
{
    public static class IdentityServiceExtension
    {
        /// <summary>
        /// Default key passed to GetConnectionString, so a matching entry is expected under the
        /// ConnectionStrings section.
        /// </summary>
        private const string DEFAULT_CONNECTION_STRING = "IdentityConnection";
        /// <summary>
        /// Section bound to OrganIdentityOptions, both as IOptions and as the local snapshot used
        /// inside AddAppIdentity.
        /// </summary>
        private const string DEFAULT_IDENTITY_EXT_CONFIG_KEY = "ExtendIdentitySettings";
        /// <summary>
        /// Both are scoped, so each request gets its own pair; the claims manager also needs
        /// OrganUserManager and OrganSignInManager, which AddAppIdentity registers.
        /// </summary>
        public static IServiceCollection AddClaimsManager(this IServiceCollection services)
        {
            services.AddScoped<ClaimsPrincipalAccessor>();
            services.AddScoped<DefaultOrganClaimsManager>();
            return services;
        }
        /// <summary>
        /// A non-null compatibilityLevel is handed to SQL Server's UseCompatibilityLevel, while
        /// null keeps the provider default; identityCookieName becomes the application cookie name.
        /// </summary>
        public static IServiceCollection AddAppIdentity(this IServiceCollection services,
            IConfiguration configuration, IHostEnvironment env, string connectionStringKey = DEFAULT_CONNECTION_STRING,
            string identityCookieName = "organ-auth", int? compatibilityLevel = default)
        {
            services.AddOptions();
            //读取正常配置
            var identityConfig = configuration.GetSection(DEFAULT_IDENTITY_EXT_CONFIG_KEY);
            // The section is registered for IOptions and also bound right away, because its flags
            // choose which services are added below; changing configuration later cannot change
            // that choice.
            services.Configure<OrganIdentityOptions>(identityConfig);
            var identityOption = identityConfig != null ? identityConfig.Get<OrganIdentityOptions>() : null;
            // Get returns null when the section has no values, so a default options instance is
            // used instead.
            identityOption ??= new();

            // With pooling, the options built here are shared by every pooled context instance.
            services.AddDbContextPool<OrganUserIdentityDbContext>((DbContextOptionsBuilder options) =>
            {
                if (compatibilityLevel == null)
                {
                    options.UseSqlServer(configuration.GetConnectionString(connectionStringKey));
                }
                else
                {
                    options.UseSqlServer(configuration.GetConnectionString(connectionStringKey), (SqlServerDbContextOptionsBuilder sqlServerOption) =>
                    {
                        sqlServerOption.UseCompatibilityLevel(compatibilityLevel.Value);
                    });
                }
                // Every SaveChanges on this context passes through AuditSaveChangesInterceptor.
                options.AddInterceptors(new AuditSaveChangesInterceptor());
            });

            // Base of the scheme names: the provider is registered as WeChatInternal, and the
            // OrganAuthorize policy below lists WeChatWeb and WeChatInternal.
            var wechatAuthenticationScheme = "WeChat";
            if (!identityOption.UseWechatProviderV2)
            {
                // Only the older provider, which sets UseCachedStateDataFormat, needs a state
                // formatter cache, registered here for all three possible scheme names.
                services.AddWechatStateDataFormatterCache([$"{wechatAuthenticationScheme}Web", $"{wechatAuthenticationScheme}Internal", wechatAuthenticationScheme]);
            }
            var authenticationBuilder = services.AddAuthentication();
            if (identityOption.UseWechatProviderV2)
            {
                // V2 provider under WeChatInternal, with client id, secret and callback path read
                // from the WeChat-internal section.
                authenticationBuilder.AddWeixin(wechatAuthenticationScheme + "Internal", "微信内置", wechatOptions =>
                {
                    wechatOptions.CallbackPath = configuration["WeChat-internal:CallbackPath"];
                    wechatOptions.ClientId = configuration["WeChat-internal:AppId"]!;
                    wechatOptions.ClientSecret = configuration["WeChat-internal:AppSecret"]!;
                    // The result goes to the external cookie scheme, so the Identity sign-in
                    // manager can then read the external login.
                    wechatOptions.SignInScheme = IdentityConstants.ExternalScheme;
                    wechatOptions.AuthorizationEndpoint = "https://open.weixin.qq.com/connect/oauth2/authorize";
                    // The correlation cookie is sent even without consent, is hidden from scripts,
                    // and is marked Secure only when the request is HTTPS.
                    wechatOptions.CorrelationCookie.IsEssential = true;
                    wechatOptions.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    wechatOptions.CorrelationCookie.HttpOnly = true;
                    // Both event handlers write debug logs only in Development and do nothing
                    // elsewhere.
                    wechatOptions.Events.OnTicketReceived = async (context) =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug($"----------------------WeChat.Events.OnTicketReceived------------------");
                            logger.LogDebug($"{context.Principal?.Identity?.Name ?? ""}");
                        }
                    };
                    wechatOptions.Events.OnCreatingTicket = async (context) =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug($"----------------------WeChat.Events.OnCreatingTicket------------------");
                            logger.LogDebug($"{context.Identity?.Name ?? ""}");
                        }
                    };
                });
            }
            else
            {
                // Older provider, typed to OrganIdentityUser with long keys, under the same
                // WeChatInternal scheme name.
                authenticationBuilder.AddWeChat<long, OrganIdentityUser>(wechatAuthenticationScheme + "Internal", "微信内置", wechatOptions =>
                {
                    wechatOptions.CallbackPath = configuration["WeChat-internal:CallbackPath"];
                    wechatOptions.CallbackUrl = configuration["WeChat-internal:CallbackUrl"]!;
                    wechatOptions.AppId = configuration["WeChat-internal:AppId"]!;
                    wechatOptions.AppSecret = configuration["WeChat-internal:AppSecret"]!;
                    // AppType must name a WechatAppType member; a missing or unknown value makes
                    // Enum.Parse throw when these options are built.
                    wechatOptions.AppType = (WechatAppType)Enum.Parse(typeof(WechatAppType), configuration["WeChat-internal:AppType"]!);
                    wechatOptions.UseCachedStateDataFormat = true;
                    wechatOptions.SignInScheme = IdentityConstants.ExternalScheme;
                    wechatOptions.CorrelationCookie.IsEssential = true;
                    wechatOptions.CorrelationCookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                    wechatOptions.CorrelationCookie.HttpOnly = true;

                    wechatOptions.Events.OnTicketReceived = async (context) =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug($"----------------------WeChat.Events.OnTicketReceived------------------");
                            logger.LogDebug($"{context.Principal?.Identity?.Name ?? ""}");
                        }
                    };
                    wechatOptions.Events.OnCreatingTicket = async (context) =>
                    {
                        if (env.IsDevelopment())
                        {
                            var logger = context.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AddWeChatConfig");
                            logger.LogDebug($"----------------------WeChat.Events.OnCreatingTicket------------------");
                            logger.LogDebug($"{context.Identity?.Name ?? ""}");
                        }
                    };
                });
            }

            // JWT bearer is registered only when enabled; the signing key is the UTF-8 bytes of
            // JwtIssuerSigningKey.
            if (identityOption.EnableJWtAuthentication)
            {
                authenticationBuilder.AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, options =>
                {
                    // SaveToken keeps the raw token in the authentication properties after
                    // validation.
                    options.SaveToken = true;
                    options.RequireHttpsMetadata = false;
                    // ClockSkew of zero removes the usual five-minute tolerance, so a token is
                    // rejected as soon as its expiry passes.
                    var tokenValidationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuer = identityOption.JwtValidateIssuer,
                        ValidateAudience = identityOption.JwtValidateAudience,
                        ValidAudience = identityOption.JwtAudience,
                        ValidIssuer = identityOption.JwtIssuer,
                        ClockSkew = TimeSpan.Zero,
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(identityOption.JwtIssuerSigningKey)),
                    };
                    // With encryption on, JwtEncryptionKey is turned into a symmetric key the same
                    // way, so encrypted tokens can be decrypted before validation.
                    if (identityOption.EnableJwtEncryption)
                    {
                        tokenValidationParameters.TokenDecryptionKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(identityOption.JwtEncryptionKey!));
                    }
                    options.TokenValidationParameters = tokenValidationParameters;
                });
            }

            services.Configure<PasswordHasherOptions>(options =>
            {
                // New password hashes use the Identity V3 format.
                options.CompatibilityMode = PasswordHasherCompatibilityMode.IdentityV3;
            });

            //Organ identity store
            services.AddScoped<IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>, OrganUserStore>();

            // AddEntityFrameworkStores registers default stores first; the later AddUserStore,
            // manager and factory registrations are the ones resolved for Identity.
            services.AddIdentity<OrganIdentityUser, OrganRole>()
                .AddRoles<OrganRole>()
                .AddEntityFrameworkStores<OrganUserIdentityDbContext>()
                .AddUserStore<OrganUserStore>()
                .AddUserManager<OrganUserManager>()
                .AddSignInManager<OrganSignInManager>()
                .AddRoleManager<AspNetRoleManager<OrganRole>>()
                .AddDefaultTokenProviders()
                .AddClaimsPrincipalFactory<OrganClaimsPrincipalFactory>();
            // OrganJwtAuthenticationService takes the factory by its own type.
            services.AddScoped<OrganClaimsPrincipalFactory>();
            // Transient: each resolution gets a new instance.
            services.AddTransient<OrganJwtAuthenticationService>();
            // OrganAuthorize accepts a user authenticated by any of the four listed schemes and
            // rejects anonymous requests.
            services.AddAuthorization(options =>
            {
                options.AddPolicy("OrganAuthorize", builder =>
                {
                    builder.AuthenticationSchemes.Add(IdentityConstants.ApplicationScheme);
                    builder.AuthenticationSchemes.Add(IdentityConstants.ExternalScheme);
                    builder.AuthenticationSchemes.Add($"{wechatAuthenticationScheme}Web");
                    builder.AuthenticationSchemes.Add($"{wechatAuthenticationScheme}Internal");
                    builder.RequireAuthenticatedUser();
                });
            });
            // Password rules come from the settings snapshot; sign-in never requires a confirmed
            // account, email or phone number.
            services.Configure<IdentityOptions>(options =>
            {
                // Password settings.
                options.Password.RequireDigit = identityOption.PasswordRequireDigit;
                options.Password.RequireLowercase = identityOption.PasswordRequireLowercase;
                options.Password.RequireNonAlphanumeric = identityOption.PasswordRequireNonAlphanumeric;
                options.Password.RequireUppercase = identityOption.PasswordRequireUppercase;
                options.Password.RequiredLength = identityOption.PasswordRequiredLength;
                options.Password.RequiredUniqueChars = identityOption.PasswordRequiredUniqueChars;

                // Default SignIn settings.
                options.SignIn.RequireConfirmedAccount = false;
                options.SignIn.RequireConfirmedEmail = false;
                options.SignIn.RequireConfirmedPhoneNumber = false;

                // Lockout settings.
                options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(5);
                // After 8 failed attempts an account is locked for 5 minutes, and this applies to
                // new users too.
                options.Lockout.MaxFailedAccessAttempts = 8;
                options.Lockout.AllowedForNewUsers = true;

                // User settings.
                options.User.AllowedUserNameCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._@+$";
                // Several users may share one email address.
                options.User.RequireUniqueEmail = false;
            });

            // Configure the application cookie for identity
            services.ConfigureApplicationCookie(options =>
            {
                options.Cookie.Name = identityCookieName;
                options.Cookie.HttpOnly = true;
                options.Cookie.IsEssential = true;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                // The cookie lasts one hour; unauthenticated requests go to /Account/Login and
                // forbidden ones to /Account/AccessDenied.
                options.ExpireTimeSpan = TimeSpan.FromHours(1);
                options.LoginPath = "/Account/Login";
                options.AccessDeniedPath = "/Account/AccessDenied";
                // When enabled, the login redirect carries tenant, aff, app and any extra
                // LoginParameters, each taken from the current request's query or else from its
                // configured default.
                if (identityOption.EnableLoginRedirectionWithTenant)
                {
                    options.Events.OnRedirectToLogin = (context) =>
                    {
                        // Starts from the URI the cookie handler built, then appends each
                        // parameter in turn.
                        var redirectUri = context.RedirectUri;
                        //尝试自动添加parameter
                        redirectUri = AddRequestParameter("tenant", identityOption.DefaultTenant, ref context, ref redirectUri);
                        redirectUri = AddRequestParameter("aff", identityOption.DefaultAffman, ref context, ref redirectUri);
                        redirectUri = AddRequestParameter("app", identityOption.DefaultAppName, ref context, ref redirectUri);
                        if (identityOption.LoginParameters != null && identityOption.LoginParameters.Count > 0)
                        {
                            foreach (var item in identityOption.LoginParameters)
                            {
                                // A parameter with no default is still appended, with an empty
                                // value if the request lacks it.
                                redirectUri = AddRequestParameter(item.Key, item.Defaultvalue ?? string.Empty, ref context, ref redirectUri);
                            }
                        }
                        // This handler replaces the default redirect, so it has to issue the
                        // redirect itself.
                        context.Response.Redirect(redirectUri);
                        return Task.CompletedTask;
                    };
                }
            });

            return services;
        }
        /// <summary>
        /// Each step checks the collection first, so calling this more than once, or after another
        /// module registered these services, adds no duplicates.
        /// </summary>
        public static IServiceCollection AddOrganManager(this IServiceCollection services,
            IConfiguration configuration, IHostEnvironment env, string organConnectionKey = "OrganConnection", int? compatibilityLevel = default)
        {
            // Presence of DbContextOptions<OrganDbContext> is taken to mean the context is already
            // registered.
            if (!services.Any(x => x.ServiceType == typeof(DbContextOptions<OrganDbContext>)))
            {
                services.AddDbContextPool<OrganDbContext>((DbContextOptionsBuilder options) =>
                {
                    if (compatibilityLevel == null)
                    {
                        options.UseSqlServer(configuration.GetConnectionString(organConnectionKey));
                    }
                    else
                    {
                        options.UseSqlServer(configuration.GetConnectionString(organConnectionKey), (SqlServerDbContextOptionsBuilder sqlServerOption) =>
                        {
                            sqlServerOption.UseCompatibilityLevel(compatibilityLevel.Value);
                        });
                    }

                    // Parameter values appear in EF logs only in Development.
                    if (env.IsDevelopment())
                    {
                        options.EnableSensitiveDataLogging();
                    }
                });
            }
            if (!services.Any(x => x.ServiceType == typeof(IUnitOfWork<OrganDbContext>)))
            {
                services.AddUnitOfWork<OrganDbContext>();
            }
            if (!services.Any(x => x.ServiceType == typeof(IOrganManager)))
            {
                services.AddTransient<IOrganManager, OrganManager>();
            }
            return services;
        }
        /// <summary>
        /// Appends key=value to redirectUri. The value comes from the request query and falls back
        /// to defaultValue when empty: a request with ?tenant=acme adds tenant=acme, and one
        /// without it adds tenant set to DefaultTenant. The caller assigns the returned string back
        /// to redirectUri.
        /// </summary>
        static string AddRequestParameter(string key, string defaultValue, ref RedirectContext<CookieAuthenticationOptions> context, ref string redirectUri)
        {
            var separator = context.RedirectUri.Contains("?") ? "&" : "?";
            string value = context.Request.Query[key].ToString();
            if (string.IsNullOrEmpty(value))
            {
                value = defaultValue;
            }

            redirectUri = $"{redirectUri}{separator}{key}={value}";
            return redirectUri;
        }
    }
}
