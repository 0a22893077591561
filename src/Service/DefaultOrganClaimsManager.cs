/*
 * Concrete claims manager that fixes the generic base to OrganIdentityUser, long keys and the
 * organ user and sign-in managers, passing its four dependencies straight to
 * OrganClaimsManagerBase.
 */
using Microsoft.AspNetCore.Hosting;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public class DefaultOrganClaimsManager : OrganClaimsManagerBase<OrganIdentityUser, long, OrganUserManager, OrganSignInManager>
    {
        public DefaultOrganClaimsManager(ClaimsPrincipalAccessor currentPrincipalAccessor, OrganUserManager userManager, OrganSignInManager signInManager, IWebHostEnvironment env) : base(currentPrincipalAccessor, userManager, signInManager, env)
        {
        }
    }
}
