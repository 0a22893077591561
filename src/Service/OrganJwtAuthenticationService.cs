/*
 * Binds the shared JWT authentication base to the organ types: users keyed by long, the organ
 * sign-in and user managers, and OrganIdentityOptions. The class adds no behaviour of its own.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using LinqKit;
using System.Linq.Expressions;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Configuration;
using DRALAVAN.Lib.Identity.Shared;


namespace DRALAVAN.Lib.Identity.Organ.Service;

public class OrganJwtAuthenticationService : JwtAuthenticationServiceBase<OrganIdentityUser, long, OrganSignInManager, OrganUserManager, OrganIdentityOptions>
{
    /// <summary>
    /// Asks for the concrete OrganClaimsPrincipalFactory and passes it to the base, together with a
    /// per-request options snapshot.
    /// </summary>
    public OrganJwtAuthenticationService(IOptionsSnapshot<OrganIdentityOptions> identityOption,
        OrganClaimsPrincipalFactory claimsPrincipalFactory,
        OrganSignInManager signinManager, OrganUserManager userManager,
        IServiceProvider serviceProvider,
        ILogger<OrganJwtAuthenticationService> logger) : base(identityOption, claimsPrincipalFactory, signinManager, userManager, serviceProvider, logger)
    {
    }
}
