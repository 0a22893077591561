/*
 * Adds lookups and removal of user-organ links to the organ user store, all working through the
 * Identity DbContext. GetDefaultUserOrgan finds the link that matches a user, organ and role, and
 * it is untracked unless the caller asks for tracking. FindByUserIdIncludeUserOrgansAsync loads a
 * user with one named navigation included. RemoveAsync either deletes a link or marks it expired
 * and inactive. If the removed link was the default, it moves the default flag on through
 * SetLastOrganAsDefault, all inside one transaction that it either starts or joins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Entity;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared.Model;

namespace DRALAVAN.Lib.Identity.Organ.Service;

public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>
, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>
{
    public async Task<UserOrgan?> GetDefaultUserOrgan(long userId,int organId,long roleId,CancellationToken cancellationToken = default,bool tracking = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        // All three keys must match; with no match the method returns null.
        var q = Context.Set<UserOrgan>().AsQueryable().Where(s => s.UserId.Equals(userId) && s.OrganId.Equals(organId)&&s.RoleId.Equals(roleId));

        if(!tracking)
        {
            // An untracked result is not saved by a later SaveChangesAsync unless it is attached
            // again.
            q = q.AsNoTracking();
        }

        return await q.FirstOrDefaultAsync();
    }

    public async Task<OrganIdentityUser?> FindByUserIdIncludeUserOrgansAsync(long userId, CancellationToken cancellationToken = default, string userExtendsInfoPropertyName = nameof(OrganIdentityUser.Organs))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        // The include is a string path, so a name that is not a navigation of OrganIdentityUser
        // fails only when the query runs.
        return await Context.Set<OrganIdentityUser>().Include(userExtendsInfoPropertyName).AsQueryable().FirstOrDefaultAsync(s => s.Id.Equals(userId));
    }

    /// <summary>
    /// 从数据库移除一条用户机构关系，但保留相关信息，以便被错误删除后能够恢复
    /// </summary>
    /// <param name="foreceDelete">强制删除标志，置为True时，将系统数据直接移除数据库</param>
    public async Task RemoveAsync(long id, IDbContextTransaction? dbTransaction = default, bool foreceDelete = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var useSharedTransaction = false;

        try
        {
            if (dbTransaction is not null)
            {
                // When joining the caller's transaction, this method neither commits nor disposes
                // it; that stays the caller's job.
                dbTransaction = this.Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
            }
            else
            {
                dbTransaction = Context.Database.BeginTransaction();
            }

            var userOrgan = Context.Set<UserOrgan>().FirstOrDefault(x => x.Id == id);

            // A missing row, or one whose UserId is 0, is skipped, and an owned transaction still
            // commits.
            if (userOrgan is not null && userOrgan.UserId != default)
            {
                var userid = userOrgan.UserId;

                var lastDefault = false;

                // The flag is cleared before saving, so the removed or inactivated row is no
                // longer a default when a replacement is chosen.
                if (userOrgan.IsDefault == true)
                {
                    userOrgan.IsDefault = false;
                    lastDefault = true;
                }

                if (foreceDelete)
                {//强制执行
                    this.Context.Remove(userOrgan);
                    await this.Context.SaveChangesAsync();
                }
                else
                {
                    userOrgan.ExpireUtcDate = DateTime.UtcNow;
                    userOrgan.Status = DefaultStatus.Inactive;
                    ApplyUpdateIfUntracked(userOrgan);
                    await this.Context.SaveChangesAsync();
                }

                if (lastDefault)
                {
                    // This runs after the removal is saved, so any query it makes sees the updated
                    // row.
                    await this.SetLastOrganAsDefault(userid);
                    await this.Context.SaveChangesAsync();
                }
            }

            if (!useSharedTransaction)
            {
                dbTransaction!.Commit();
            }

        }
        catch (Exception ex)
        {
            _logger.LogError($"error occured.\n {ex.ToString()}");
            // This rolls back a shared transaction too, undoing the caller's earlier work in it,
            // and then rethrows.
            dbTransaction!.Rollback();
            throw;
        }
        finally
        {
            // Only a transaction this method began is disposed; a shared one stays open for the
            // caller.
            if (!useSharedTransaction)
            {
                dbTransaction?.Dispose();
            }
        }



    }
}
