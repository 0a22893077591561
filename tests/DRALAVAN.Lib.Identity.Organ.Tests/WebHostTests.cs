/*
 * Runs the library inside two in-process web hosts with different settings and drives them over
 * HTTP. Pages maps the endpoints and builds tokens, and the two fixtures configure tenant
 * redirects, JWT validation and encryption, sign-in filters and the WeChat provider. The tests
 * then read redirects, status codes and response bodies. Users for sign-in and claims are created
 * through OrganUserManager in a scope of the first host, each with a default membership in organ
 * 12, and are then signed in or turned into a principal.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Identity.Organ.Configuration;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace DRALAVAN.Lib.Identity.Organ.Tests;

/// <summary>
/// The pages a host maps to reach the library's registrations.
/// </summary>
internal static class Pages
{
    /// <summary>
    /// Maps one endpoint per mechanism: the default policy, the OrganAuthorize policy, the JWT
    /// bearer scheme alone, a WeChat challenge, and a password sign-in that reports its
    /// SignInResult as text.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/protected", () => "protected").RequireAuthorization();
        // Returns the NameIdentifier claim, so a test can see which user id the policy accepted.
        app.MapGet("/organ", (ClaimsPrincipal user) => user.FindFirstValue(ClaimTypes.NameIdentifier)).RequireAuthorization("OrganAuthorize");
        app.MapGet("/jwt", (ClaimsPrincipal user) => user.FindFirstValue(ClaimTypes.NameIdentifier))
            .RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme });
        app.MapGet("/wechat", () => Results.Challenge(new AuthenticationProperties { RedirectUri = "/" }, new[] { "WeChatInternal" }));
        // lockoutOnFailure is true, so every wrong password counts toward the lockout that the
        // sign-in test reaches.
        app.MapGet("/signin/{name}/{password}", async (string name, string password, OrganSignInManager signIn)
            => (await signIn.PasswordSignInAsync(name, password, false, lockoutOnFailure: true)).ToString());
    }

    /// <summary>
    /// Builds a compact JWT with subject 42, signed with HMAC SHA-256 over the UTF-8 bytes of
    /// signingKey. Given an encryption key, the token is wrapped as a JWE using AES-256 key wrap,
    /// which needs a 32-byte key.
    /// </summary>
    public static string Token(string signingKey, string issuer = "organ-test", string audience = "organ-api", string encryptionKey = null)
        => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(new[] { new Claim("sub", "42") }),
            Issuer = issuer,
            Audience = audience,
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256),
            EncryptingCredentials = encryptionKey == null ? null : new EncryptingCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(encryptionKey)), SecurityAlgorithms.Aes256KW, SecurityAlgorithms.Aes128CbcHmacSha256),
        });

    /// <summary>
    /// Sends a GET with an optional bearer token and a raw Cookie header, so tests carry cookies
    /// between requests by hand.
    /// </summary>
    public static async Task<HttpResponseMessage> Get(this HttpClient client, string path, string bearer = null, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return await client.SendAsync(request);
    }
}

public class WebHostFixture : OrganHost
{
    /// <summary>
    /// The login parameter channel defaults to web, issuer and audience are checked against fixed
    /// values, and sign-in requires both a confirmed phone and an active status. The post-configure
    /// step adds a filter that refuses any user whose full name is filtered.
    /// </summary>
    public WebHostFixture() : base("organ_web", new()
    {
        ["ExtendIdentitySettings:DefaultTenant"] = "t0",
        ["ExtendIdentitySettings:DefaultAffman"] = "a0",
        ["ExtendIdentitySettings:LoginParameters:0:Key"] = "channel",
        ["ExtendIdentitySettings:LoginParameters:0:Defaultvalue"] = "web",
        ["ExtendIdentitySettings:JwtValidateIssuer"] = "true",
        ["ExtendIdentitySettings:JwtIssuer"] = "organ-test",
        ["ExtendIdentitySettings:JwtValidateAudience"] = "true",
        ["ExtendIdentitySettings:JwtAudience"] = "organ-api",
        ["ExtendIdentitySettings:EnsurePhoneNumberConfirmation"] = "true",
        ["ExtendIdentitySettings:UserFilters:EnsureUserStatus"] = "true",
    }, Pages.Map, services => services.PostConfigure<OrganIdentityOptions>(o => o.UserFilters.ApplyFilter = user => user.FullName != "filtered"))
    {
    }
}

public class WebHostV2Fixture : OrganHost
{
    /// <summary>
    /// 32 ASCII characters, which gives the 32 bytes that AES-256 key wrap needs.
    /// </summary>
    public const string EncryptionKey = "organ-test-encryption-key-32byte";

    /// <summary>
    /// Switches to the second WeChat provider, leaves tenant parameters out of the login redirect
    /// and requires JWTs encrypted with EncryptionKey, with the issuer and audience flags left
    /// unset.
    /// </summary>
    public WebHostV2Fixture() : base("organ_web_v2", new()
    {
        ["ExtendIdentitySettings:UseWechatProviderV2"] = "true",
        ["ExtendIdentitySettings:EnableLoginRedirectionWithTenant"] = "false",
        ["ExtendIdentitySettings:EnableJwtEncryption"] = "true",
        ["ExtendIdentitySettings:JwtEncryptionKey"] = EncryptionKey,
    }, Pages.Map)
    {
    }
}

/// <summary>
/// Login redirect, WeChat and JWT schemes, sign-in and claims in a web host.
/// </summary>
public class WebHostTests : IClassFixture<WebHostFixture>, IClassFixture<WebHostV2Fixture>
{
    private readonly WebHostFixture _host;
    private readonly WebHostV2Fixture _v2;

    public WebHostTests(WebHostFixture host, WebHostV2Fixture v2)
    {
        _host = host;
        _v2 = v2;
    }

    /// <summary>
    /// Defaults to an active user with a confirmed phone and the password secret1, and adds a
    /// default membership in organ 12 with role id 1, which the claims test reads back as
    /// APP_DEFAULT_ORGAN.
    /// </summary>
    private async Task<OrganIdentityUser> CreateUser(string userName, UserStatus status = UserStatus.Actived, bool phoneConfirmed = true,
        string fullName = "User", string tenant = null)
    {
        using var scope = _host.Scope();
        var users = scope.ServiceProvider.GetRequiredService<OrganUserManager>();
        var user = new OrganIdentityUser
        {
            UserName = userName, FullName = fullName, Status = status, OrganTenantId = tenant,
            PhoneNumber = "13800000000", PhoneNumberConfirmed = phoneConfirmed,
        };
        Assert.True((await users.CreateAsync(user, "secret1")).Succeeded);
        await users.AddUserOrgan(new UserOrgan { UserId = user.Id, OrganId = 12, RoleId = 1, RoleName = "teacher", DisplayName = "Twelve", IsDefault = true });
        return user;
    }

    [Fact]
    public async Task Login_redirect_carries_tenant_aff_app_and_login_parameters_from_query_or_defaults()
    {
        // Each query value appears twice: inside the encoded ReturnUrl and again as a parameter of
        // its own.
        var fromQuery = await _host.Client.Get("/protected?tenant=t1&aff=a1&app=mini&channel=qr");
        Assert.Equal(HttpStatusCode.Redirect, fromQuery.StatusCode);
        Assert.Equal("/Account/Login?ReturnUrl=%2Fprotected%3Ftenant%3Dt1%26aff%3Da1%26app%3Dmini%26channel%3Dqr&tenant=t1&aff=a1&app=mini&channel=qr",
            fromQuery.Headers.Location!.PathAndQuery);

        var defaults = await _host.Client.Get("/protected");
        // With no query, tenant and aff fall back to t0 and a0, channel falls back to its
        // configured default web, and app falls back to default, which this fixture never sets.
        Assert.EndsWith("/Account/Login?ReturnUrl=%2Fprotected&tenant=t0&aff=a0&app=default&channel=web", defaults.Headers.Location!.ToString());

        // With tenant redirection off, the login URL carries only ReturnUrl, even though a tenant
        // was given.
        var plain = await _v2.Client.Get("/protected?tenant=t1");
        Assert.Equal("/Account/Login?ReturnUrl=%2Fprotected%3Ftenant%3Dt1", plain.Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task WeChat_challenge_goes_to_the_authorization_endpoint_with_app_id_and_callback()
    {
        // Both hosts, whichever WeChat provider they use, must send the browser to the same
        // endpoint with the same client id and callback.
        foreach (var host in new OrganHost[] { _host, _v2 })
        {
            var challenge = await host.Client.Get("/wechat");
            Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
            var location = challenge.Headers.Location!;
            Assert.Equal("https://open.weixin.qq.com/connect/oauth2/authorize", location.GetLeftPart(UriPartial.Path));
            var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(location.Query);
            Assert.Equal(("wx-test-app", "http://localhost/signin-wechat"), (query["client_id"].ToString(), query["redirect_uri"].ToString()));
        }
    }

    [Fact]
    public async Task Jwt_bearer_accepts_the_configured_key_issuer_and_audience_and_refuses_others()
    {
        // The token carries sub and the endpoint returns NameIdentifier, so getting 42 back shows
        // that the bearer handler maps one to the other.
        Assert.Equal("42", await (await _host.Client.Get("/jwt", Pages.Token(OrganHost.SigningKey))).Content.ReadAsStringAsync());
        // A wrong signing key, issuer or audience each gives 401 on the first host, where both
        // checks are on.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.Get("/jwt", Pages.Token("another-signing-key-of-32-bytes!!!"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.Get("/jwt", Pages.Token(OrganHost.SigningKey, issuer: "other"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client.Get("/jwt", Pages.Token(OrganHost.SigningKey, audience: "other"))).StatusCode);

        // Issuer and audience are not checked unless their flags are set.
        var encrypted = Pages.Token(OrganHost.SigningKey, issuer: "other", encryptionKey: WebHostV2Fixture.EncryptionKey);
        Assert.Equal(HttpStatusCode.OK, (await _v2.Client.Get("/jwt", encrypted)).StatusCode);
        var otherKey = Pages.Token(OrganHost.SigningKey, encryptionKey: "another-encryption-key-of-32byte");
        // A token encrypted with a different key of the same length cannot be decrypted and is
        // refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _v2.Client.Get("/jwt", otherKey)).StatusCode);
    }

    [Fact]
    public async Task Password_sign_in_sets_the_cookie_the_organ_policy_accepts()
    {
        var user = await CreateUser("signer");
        var signIn = await _host.Client.Get("/signin/signer/secret1");
        Assert.Equal("Succeeded", await signIn.Content.ReadAsStringAsync());
        // Keeps only the name=value part of the organ-auth cookie, dropping its attributes, so it
        // can be sent back by hand.
        var cookie = signIn.Headers.GetValues("Set-Cookie").Single(x => x.StartsWith("organ-auth=")).Split(';')[0];

        var page = await _host.Client.Get("/organ", cookie: cookie);
        // The policy accepts the cookie, and the NameIdentifier it yields is the user's numeric
        // id.
        Assert.Equal(user.Id.ToString(), await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_in_refuses_by_status_filter_phone_and_password_and_locks_out()
    {
        // Status 0 is not Actived, so EnsureUserStatus refuses this user.
        await CreateUser("inactive", status: 0);
        await CreateUser("filtered", fullName: "filtered");
        await CreateUser("unconfirmed", phoneConfirmed: false);
        await CreateUser("locked");
        // The status check, the full-name filter and the unconfirmed phone each give NotAllowed,
        // even with the right password.
        foreach (var name in new[] { "inactive", "filtered", "unconfirmed" })
        {
            Assert.Equal("NotAllowed", await (await _host.Client.Get($"/signin/{name}/secret1")).Content.ReadAsStringAsync());
        }
        // Seven wrong passwords only fail; the eighth failure locks the account and is already
        // reported as LockedOut.
        for (var i = 0; i < 7; i++)
        {
            Assert.Equal("Failed", await (await _host.Client.Get("/signin/locked/wrong1")).Content.ReadAsStringAsync());
        }
        Assert.Equal("LockedOut", await (await _host.Client.Get("/signin/locked/wrong1")).Content.ReadAsStringAsync());
        // Once the account is locked, even the right password is refused.
        Assert.Equal("LockedOut", await (await _host.Client.Get("/signin/locked/secret1")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Claims_carry_roles_default_organ_scope_classes_tenant_and_the_numeric_id()
    {
        var user = await CreateUser("claimed", tenant: "tenant-9");
        using var scope = _host.Scope();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<OrganRole>>();
        await roles.CreateAsync(new OrganRole { Name = "head" });
        var users = scope.ServiceProvider.GetRequiredService<OrganUserManager>();
        var stored = await users.FindByIdAsync(user.Id.ToString());
        await users.AddToRoleAsync(stored, "head");
        // forceInsert stores both class rows rather than matching one against the other.
        await users.AddOrUpdateExtendInfo(new[]
        {
            new OrganIdentityUserExtendInfo { UserId = user.Id, ExtType = "scope", ExtValue = "api.read" },
            new OrganIdentityUserExtendInfo { UserId = user.Id, ExtType = "urn:dralavan:identity:class", ExtValue = "3" },
            new OrganIdentityUserExtendInfo { UserId = user.Id, ExtType = "urn:dralavan:identity:class", ExtValue = "7" },
        }, forceInsert: true);

        var principal = await scope.ServiceProvider.GetRequiredService<IUserClaimsPrincipalFactory<OrganIdentityUser>>().CreateAsync(stored);
        Assert.Contains("head", principal.FindAll(ClaimTypes.Role).Select(x => x.Value));
        // The default organ's id and name come from the membership CreateUser added, and
        // urn:organ:role holds its role name.
        Assert.Equal(("12", "Twelve", "teacher"), (principal.FindFirstValue("APP_DEFAULT_ORGAN"), principal.FindFirstValue("APP_DEFAULT_ORGAN_NAME"), principal.FindFirstValue("urn:organ:role")));
        // The two class rows are joined into one comma-separated claim, 3,7.
        Assert.Equal(("api.read", "3,7", "tenant-9"), (principal.FindFirstValue("scope"), principal.FindFirstValue("urn:class:ids"), principal.FindFirstValue("APP_USER_TENANT")));
        // There is exactly one NameIdentifier claim, and it holds the numeric user id.
        Assert.Equal(new[] { user.Id.ToString() }, principal.FindAll(ClaimTypes.NameIdentifier).Select(x => x.Value));
    }
}
