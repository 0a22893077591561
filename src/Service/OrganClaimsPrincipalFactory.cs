/*
 * Builds the claims identity for an organ user at sign-in. The base factory supplies the standard
 * Identity claims. Then role claims not yet present, claims for the user's default organ and
 * extension data, a tenant claim and a numeric name identifier are added, in that order. Every
 * lookup goes through the organ user manager and is keyed by the user's Id.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using DRALAVAN.Lib.Identity.Organ.Configuration;
using DRALAVAN.Lib.Identity.Organ.Entity;


namespace DRALAVAN.Lib.Identity.Organ.Service;
public class OrganClaimsPrincipalFactory : UserClaimsPrincipalFactory<OrganIdentityUser, OrganRole>
{
    private readonly OrganUserManager _userManager;
    private readonly IdentityOptions _identityOptions;

    public OrganClaimsPrincipalFactory(
        OrganUserManager userManager,
        RoleManager<OrganRole> roleManager,
        IOptions<IdentityOptions> optionsAccessor) : base(userManager, roleManager, optionsAccessor)
    {
        _userManager = userManager;
        this._identityOptions = optionsAccessor.Value;
    }


    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(OrganIdentityUser user)
    {
        ClaimsIdentity identity = await base.GenerateClaimsAsync(user);

        var tenantId = user.OrganTenantId;
        //添加身份角色
        var roles = await this._userManager.GetRolesAsync(user);

        // Uses the role claim type configured in IdentityOptions, so these claims match the type
        // that role checks read.
        var roleClaims = roles.Select(x => new Claim(this._identityOptions.ClaimsIdentity.RoleClaimType, x));
        // The base factory has added the user's roles already; only missing ones are added here.
        identity.AddClaims(roleClaims.Where(c => !identity.HasClaim(c.Type, c.Value)));


        // The base keeps the manager passed to the constructor, which is an OrganUserManager, so
        // this branch runs for instances built here.
        if (UserManager is OrganUserManager um)
        {
            //添加当前部门GroupId
            var defaultOrgan = await um.GetDefaultOrganByUser(user.Id);
            var organId = defaultOrgan.OrganId;
            // A missing name becomes an empty string, because a Claim value cannot be null.
            var displayName = defaultOrgan.DisplayName ?? string.Empty;
            var roleName = defaultOrgan.RoleName ?? string.Empty;

            identity.AddClaim(new Claim(OrganIdentityConsts.IdentityUserDefaultOrganClaim, $"{organId}"));
            identity.AddClaim(new Claim(OrganIdentityConsts.IdentityUserDefaultOrganNameClaim, displayName));
            identity.AddClaim(new Claim("urn:organ:role", roleName));

            var extends = await um.GetExtendInfo(user.Id);
            if (extends != null)
            {
                // Only the first "scope" entry is used, and an empty value adds no claim.
                var scope = extends.FirstOrDefault(x => x.ExtType == "scope");
                if (scope != null && !string.IsNullOrEmpty(scope.ExtValue))
                {
                    identity.AddClaim(new Claim(OrganIdentityConsts.IdentityUserAppAuthorizeScopeClaim, scope.ExtValue));
                }
                //获取机构用户分级ID
                var classIds = extends.Where(x => x.ExtType == "urn:dralavan:identity:class")
                    .Select(x => x.ExtValue);

                // Several class entries are joined into one claim: values 3 and 7 give "3,7". With
                // no entries, no claim is added.
                if (classIds != null && classIds.Count() > 0)
                {
                    identity.AddClaim(new Claim("urn:class:ids", string.Join(",", classIds)));
                }
            }


        }
        var additionalClaims = new List<Claim>();
        // A null or empty tenant id adds no tenant claim.
        if (!string.IsNullOrEmpty(tenantId))
        {
            additionalClaims.Add(new Claim(OrganIdentityConsts.IdentityTenantClaim, tenantId));
        }

        identity.AddClaims(additionalClaims);


        // 删除默认的 NameIdentifier
        var oldNameIdClaim = identity.FindFirst(ClaimTypes.NameIdentifier);
        // Only the first existing NameIdentifier is removed before the numeric Id is added, so a
        // user with Id 42 ends up with "42" as that claim.
        if (oldNameIdClaim != null)
        {
            identity.RemoveClaim(oldNameIdClaim);
        }

        // 使用用户数字 Id 作为 NameIdentifier
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));


        return identity;


    }
}
