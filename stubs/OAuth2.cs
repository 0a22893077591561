// Stand-in for the maker's DRALAVAN.Lib.Authentication.OAuth2.Wechat and .Weixin, which cannot be
// had. WeChat sign-in is an outside sign-in service and is not rebuilt: these register ASP.NET
// Core's own OAuth handler with the configured app id, secret and callback and WeChat's
// endpoints, so a challenge sends the browser to WeChat's authorization page.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using DRALAVAN.Lib.Authentication.OAuth2.Wechat;

namespace DRALAVAN.Lib.Authentication.OAuth2.Wechat
{
    public enum WechatAppType
    {
        /// <summary>
        /// A web site: the QR code sign-in page.
        /// </summary>
        Web,
        /// <summary>
        /// A page opened inside WeChat: the in-app authorization page.
        /// </summary>
        Internal,
    }

    public class WechatOptions : OAuthOptions
    {
        public string AppId { get => ClientId; set => ClientId = value; }
        public string AppSecret { get => ClientSecret; set => ClientSecret = value; }
        public string CallbackUrl { get; set; }
        public WechatAppType AppType { get; set; }
        /// <summary>
        /// Keeps the sign-in state on the server and sends only its key through WeChat.
        /// </summary>
        public bool UseCachedStateDataFormat { get; set; }
    }

    public static class WechatAuthenticationExtensions
    {
        public const string AuthorizationEndpoint = "https://open.weixin.qq.com/connect/oauth2/authorize";
        public const string WebAuthorizationEndpoint = "https://open.weixin.qq.com/connect/qrconnect";
        public const string TokenEndpoint = "https://api.weixin.qq.com/sns/oauth2/access_token";

        public static AuthenticationBuilder AddWeChat<TKey, TUser>(this AuthenticationBuilder builder,
            string authenticationScheme, string displayName, Action<WechatOptions> configureOptions)
            where TKey : IEquatable<TKey>
            where TUser : IdentityUser<TKey>
            => builder.AddOAuth<WechatOptions, OAuthHandler<WechatOptions>>(authenticationScheme, displayName, options =>
            {
                options.TokenEndpoint = TokenEndpoint;
                configureOptions(options);
                options.AuthorizationEndpoint = options.AppType == WechatAppType.Web ? WebAuthorizationEndpoint : AuthorizationEndpoint;
            });

        /// <summary>
        /// For the named schemes that set UseCachedStateDataFormat, keeps the sign-in state in a
        /// memory cache.
        /// </summary>
        public static IServiceCollection AddWechatStateDataFormatterCache(this IServiceCollection services, string[] authenticationSchemes)
        {
            services.AddMemoryCache();
            foreach (var scheme in authenticationSchemes)
            {
                services.AddOptions<WechatOptions>(scheme).PostConfigure<IMemoryCache>((options, cache) =>
                {
                    if (options.UseCachedStateDataFormat)
                    {
                        options.StateDataFormat = new CachedStateDataFormat(cache);
                    }
                });
            }
            return services;
        }
    }

    internal class CachedStateDataFormat : ISecureDataFormat<AuthenticationProperties>
    {
        private readonly IMemoryCache _cache;

        public CachedStateDataFormat(IMemoryCache cache)
        {
            _cache = cache;
        }

        public string Protect(AuthenticationProperties data) => Protect(data, null);

        public string Protect(AuthenticationProperties data, string purpose)
        {
            var key = Guid.NewGuid().ToString("N");
            _cache.Set(key, data, TimeSpan.FromMinutes(15));
            return key;
        }

        public AuthenticationProperties Unprotect(string protectedText) => Unprotect(protectedText, null);

        public AuthenticationProperties Unprotect(string protectedText, string purpose)
            => protectedText != null && _cache.TryGetValue(protectedText, out AuthenticationProperties data) ? data : null;
    }
}

namespace DRALAVAN.Lib.Authentication.OAuth2.Weixin
{
    public static class WeixinAuthenticationExtensions
    {
        public static AuthenticationBuilder AddWeixin(this AuthenticationBuilder builder, string authenticationScheme,
            string displayName, Action<OAuthOptions> configureOptions)
            => builder.AddOAuth(authenticationScheme, displayName, options =>
            {
                options.TokenEndpoint = WechatAuthenticationExtensions.TokenEndpoint;
                options.AuthorizationEndpoint = WechatAuthenticationExtensions.AuthorizationEndpoint;
                configureOptions(options);
            });
    }
}
