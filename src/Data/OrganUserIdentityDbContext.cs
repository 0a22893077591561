/*
 * Entity Framework Core context for the organ identity model: the standard Identity tables keyed
 * by long, plus a set of per-user extension records.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;

namespace DRALAVAN.Lib.Identity.Organ.Data
{
    public partial class OrganUserIdentityDbContext : IdentityDbContext<
        OrganIdentityUser, OrganRole, long,
        OrganUserClaim, OrganUserRole, OrganUserLogin,
        OrganRoleClaim, OrganUserToken>, IOrganUserDbContext
    {
        public virtual DbSet<OrganIdentityUserExtendInfo> OrganUserExtendInfos { get; set; }
    }

}
