// Stand-in for the maker's DRALAVAN.Lib.Identity.Shared, which cannot be had: the interfaces the
// project's options and context implement, and the base classes of its claims manager and JWT
// service with the constructors the project calls.
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DRALAVAN.Lib.Identity.Shared;

public interface IJwtOption
{
}

public interface IAudienceConfig
{
}

public interface IOrganUserDbContext
{
}

/// <summary>
/// The principal of the current request.
/// </summary>
public class ClaimsPrincipalAccessor
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public ClaimsPrincipalAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public ClaimsPrincipal Principal => _httpContextAccessor.HttpContext?.User;
}

public abstract class OrganClaimsManagerBase<TUser, TKey, TUserManager, TSignInManager>
    where TUser : IdentityUser<TKey>
    where TKey : IEquatable<TKey>
    where TUserManager : UserManager<TUser>
    where TSignInManager : SignInManager<TUser>
{
    protected readonly ClaimsPrincipalAccessor CurrentPrincipalAccessor;
    protected readonly TUserManager UserManager;
    protected readonly TSignInManager SignInManager;
    protected readonly IWebHostEnvironment Environment;

    protected OrganClaimsManagerBase(ClaimsPrincipalAccessor currentPrincipalAccessor, TUserManager userManager,
        TSignInManager signInManager, IWebHostEnvironment env)
    {
        CurrentPrincipalAccessor = currentPrincipalAccessor;
        UserManager = userManager;
        SignInManager = signInManager;
        Environment = env;
    }
}

public abstract class JwtAuthenticationServiceBase<TUser, TKey, TSignInManager, TUserManager, TOptions>
    where TUser : IdentityUser<TKey>
    where TKey : IEquatable<TKey>
    where TSignInManager : SignInManager<TUser>
    where TUserManager : UserManager<TUser>
    where TOptions : class, IJwtOption
{
    protected readonly TOptions Options;
    protected readonly IUserClaimsPrincipalFactory<TUser> ClaimsPrincipalFactory;
    protected readonly TSignInManager SignInManager;
    protected readonly TUserManager UserManager;
    protected readonly IServiceProvider ServiceProvider;
    protected readonly ILogger Logger;

    protected JwtAuthenticationServiceBase(IOptionsSnapshot<TOptions> options,
        IUserClaimsPrincipalFactory<TUser> claimsPrincipalFactory, TSignInManager signInManager,
        TUserManager userManager, IServiceProvider serviceProvider, ILogger logger)
    {
        Options = options.Value;
        ClaimsPrincipalFactory = claimsPrincipalFactory;
        SignInManager = signInManager;
        UserManager = userManager;
        ServiceProvider = serviceProvider;
        Logger = logger;
    }
}
