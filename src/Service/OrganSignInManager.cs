/*
 * CanSignInAsync is what the framework's sign-in paths, CheckPasswordSignInAsync among them,
 * consult before a password is checked. It rejects a user in a fixed order: by status, then by the
 * custom predicate, then by an unconfirmed phone number. Only then does it hand over to the base
 * checks. The first failing rule logs at debug level and returns false, so later rules, including
 * the phone lookup through the user manager, never run for that user.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DRALAVAN.Lib.Identity.Organ.Configuration;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service;

/// <summary>
/// Sign-in manager that applies the ExtendIdentitySettings user filters and the phone number rule
/// before the framework's own sign-in checks.
/// </summary>
public class OrganSignInManager : SignInManager<OrganIdentityUser>
{
    /// <summary>
    /// Kept as OrganUserManager rather than the base type for its IsPhoneNumberConfirmedAsync
    /// overload that takes a user id.
    /// </summary>
    private readonly OrganUserManager _userManager;
    private readonly OrganIdentityOptions _organOptions;

    public OrganSignInManager(OrganUserManager userManager, IHttpContextAccessor contextAccessor,
        IUserClaimsPrincipalFactory<OrganIdentityUser> claimsFactory, IOptions<IdentityOptions> optionsAccessor,
        ILogger<SignInManager<OrganIdentityUser>> logger, IAuthenticationSchemeProvider schemes,
        IUserConfirmation<OrganIdentityUser> confirmation, IOptions<OrganIdentityOptions> organOptions)
        : base(userManager, contextAccessor, claimsFactory, optionsAccessor, logger, schemes, confirmation)
    {
        _userManager = userManager;
        _organOptions = organOptions.Value;
    }

    public override async Task<bool> CanSignInAsync(OrganIdentityUser user)
    {
        // Without a UserFilters section the filter defaults apply.
        var filters = _organOptions.UserFilters ?? new OrganUserFilterOption();
        // Status must equal the one allowed value exactly. With EnsureUserStatus off, any status
        // passes.
        if (filters.EnsureUserStatus && user.Status != filters.AllowedUserStatus)
        {
            Logger.LogDebug("User {userId} cannot sign in with status {status}.", user.Id, user.Status);
            return false;
        }
        // A null ApplyFilter means no predicate. A predicate returning false rejects the user.
        if (filters.ApplyFilter != null && !filters.ApplyFilter(user))
        {
            Logger.LogDebug("User {userId} cannot sign in: rejected by the user filter.", user.Id);
            return false;
        }
        if (_organOptions.EnsurePhoneNumberConfirmation && !await _userManager.IsPhoneNumberConfirmedAsync(user.Id))
        {
            Logger.LogDebug("User {userId} cannot sign in without a confirmed phone number.", user.Id);
            return false;
        }
        // The base then applies the IdentityOptions.SignIn confirmation rules, so a user can pass
        // all the rules above and still be refused there.
        return await base.CanSignInAsync(user);
    }
}
