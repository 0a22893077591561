/*
 * Builds a deferred, no-tracking query over the store's users for callers to run or compose
 * further. In verbose mode, users are projected with their organs and extended entries, and each
 * class-type entry gets its class display name. A caller-supplied predicate and an organ filter
 * are then applied in that order. Nothing hits the database until the returned query is
 * enumerated.
 */
namespace DRALAVAN.Lib.Identity.Organ.Service
{
    using Microsoft.AspNetCore.Identity;
    using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore;
    using System.Linq.Expressions;
    using DRALAVAN.Lib.Core.Extensions;
    using DRALAVAN.Lib.Data.Consts;
    using DRALAVAN.Lib.Identity.Organ.Data;
    using DRALAVAN.Lib.Identity.Organ.Entity;

    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>
    {
        /// <summary>
        /// With all arguments at their defaults, the result is every user, untracked and
        /// unprojected.
        /// </summary>
        public IQueryable<OrganIdentityUser> GetUserQuery(Expression<Func<OrganIdentityUser, bool>>? predicate = null, int? organId = null, bool verbose = false)
        {
            // Entities read through this query are not tracked, so changes made to them are not
            // saved unless they are attached to a context again.
            var query = Users.AsNoTracking();
            if (verbose)
            {
                // Class entries are matched on Id.ToString() against ExtValue, so a class entry's
                // ExtValue must hold the class id as text.
                var classes = Context.Set<OrganClass>().AsNoTracking();
                query = query.Include(x => x.ExtendInformations).Include(x => x.Organs);
                // Only the properties listed here are copied into the new user, and any other
                // property keeps its default. For a class entry with ExtValue "42", ExtValueAppend
                // becomes class 42's display name, or null if no such class exists. Other entry
                // types keep their stored ExtValueAppend.
                query = query.Select(x => new OrganIdentityUser()
                {
                    Id = x.Id,
                    AcceptedEULAVersion = x.AcceptedEULAVersion,
                    AccessFailedCount = x.AccessFailedCount,
                    CreatedUTCTime = x.CreatedUTCTime,
                    ConcurrencyStamp = x.ConcurrencyStamp,
                    CorpWechatUserId = x.CorpWechatUserId,
                    DingtalkUserId = x.DingtalkUserId,
                    Email = x.Email,
                    EmailConfirmed = x.EmailConfirmed,
                    FullName = x.FullName,
                    Gender = x.Gender,
                    IsPolicyGenerated = x.IsPolicyGenerated,
                    LockoutEnabled = x.LockoutEnabled,
                    LockoutEnd = x.LockoutEnd,
                    NormalizedEmail = x.NormalizedEmail,
                    NormalizedUserName = x.NormalizedUserName,
                    Organs = x.Organs,
                    OrganTenantId = x.OrganTenantId,
                    PasswordHash = x.PasswordHash,
                    PhoneNumber = x.PhoneNumber,
                    PhoneNumberConfirmed = x.PhoneNumberConfirmed,
                    SecurityStamp = x.SecurityStamp,
                    Status = x.Status,
                    TenantId = x.TenantId,
                    TwoFactorEnabled = x.TwoFactorEnabled,
                    UserAccessType = x.UserAccessType,
                    UserName = x.UserName,
                    WechatUnionId = x.WechatUnionId,
                    // Each entry's class comes through a left join: MariaDB, which stands in for
                    // SQL Server, cannot run the OUTER APPLY that a FirstOrDefault per entry becomes.
                    ExtendInformations = x.ExtendInformations
                        .GroupJoin(classes, e => e.ExtValue, c => c.Id.ToString(), (e, found) => new { e, found })
                        .SelectMany(j => j.found.DefaultIfEmpty(), (j, c) => new OrganIdentityUserExtendInfo()
                    {
                        Id = j.e.Id,
                        UserId = j.e.UserId,
                        ExtType = j.e.ExtType,
                        ExtValue = j.e.ExtValue,
                        CreatedUTCTime = j.e.CreatedUTCTime,
                        ExtValueAppend = j.e.ExtType == "urn:dralavan:identity:class" ? (c == null ? null : c.ClassDisplayName) : j.e.ExtValueAppend
                    }).ToList(),
                });
            }
            // In verbose mode the predicate runs against the projected user built above.
            if (predicate != null)
            {
                query = query.Where(predicate);
            }
            if (organId != null)
            {
                // Only users whose Id appears among the ids yielded for this organ are kept.
                var userIdsQuery = GetUserIdsQueryByOrgan(organId.Value);
                query = query.Where(x => userIdsQuery.Contains(x.Id));
            }
            // The query is returned unexecuted, so each enumeration runs it again.
            return query;
        }
    }
}
