/*
 * Manages a user's memberships (UserOrgan rows) through the shared context: adding one, removing
 * one either softly or for good, and listing them. Add and both removals follow the same
 * transaction pattern. When the caller passes a transaction, the context joins it and leaves
 * commit and dispose to the caller. Otherwise the method opens its own transaction and commits and
 * disposes it. Adding calls CancelCurrentDefaultOrgan before saving. Removing a default row calls
 * SetLastOrganAsDefault afterwards so the user's default can move to another row.
 */
using LinqKit;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>,
        IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>
    {
        /// <summary>
        /// Adds every extend-info entity and saves them in one call; the result is the count of
        /// state entries SaveChangesAsync reports as written.
        /// </summary>
        private async Task<int> InsertUserExtends(IEnumerable<OrganIdentityUserExtendInfo> entities,
            CancellationToken cancellationToken = default)
        {
            await Context.Set<OrganIdentityUserExtendInfo>().AddRangeAsync(entities, cancellationToken);
            return await Context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Adds a membership and clears the user's previous default in one unit of work. Returns
        /// the new row's Id; if any step throws, the exception is logged and rethrown.
        /// </summary>
        public async Task<long> AddUserOrgan(UserOrgan userOrgan, CancellationToken cancellationToken = default,
            IDbContextTransaction? dbTransaction = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // Records who owns the transaction, so that commit and dispose happen here only when
            // this method opened it.
            bool useSharedTransaction = false;
            IDbContextTransaction trans;
            if (dbTransaction != null)
            {
                // Attaches the context to the caller's underlying DbTransaction, so these writes
                // join the caller's unit of work.
                trans = Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
            }
            else
            {
                trans = Context.Database.BeginTransaction();
            }

            try
            {
                // The new row is only tracked at this point; the save below writes it along with
                // any changes left pending by the default-cancelling call.
                UserOrgans.Add(userOrgan);
                _logger.LogDebug($"ADD_USER_ORGAN>CANCEL_DEFAULT_USER_ORGAN→userId:{userOrgan.UserId}");
                await CancelCurrentDefaultOrgan(userOrgan.UserId, cancellationToken);
                await Context.SaveChangesAsync(cancellationToken);

                if (!useSharedTransaction)
                {
                    trans.Commit();
                }
                // The Id is read after the save, so any key the database generated is already on
                // the entity.
                return userOrgan.Id;
            }
            catch (Exception e)
            {
                _logger.LogError(e.ToString());
                // Rollback is applied in both modes, so a failure here also rolls back a
                // transaction the caller passed in.
                trans.Rollback();
                throw;
            }
            finally
            {
                // A caller-supplied transaction stays open for the caller to finish.
                if (!useSharedTransaction)
                {
                    trans.Dispose();
                }
            }
        }

        public async Task RemoveUserOrgan(long id, bool foreceDelete = false,
            CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            bool useSharedTransaction = false;
            IDbContextTransaction trans;
            if (dbTransaction != null)
            {
                trans = Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
            }
            else
            {
                trans = Context.Database.BeginTransaction();
            }

            try
            {
                // The lookup is by Id alone, whatever the row's status. A row with UserId 0 is
                // treated like a missing one: nothing changes, but the transaction is still
                // committed.
                var userOrgan = await Context.Set<UserOrgan>().FirstOrDefaultAsync(x => x.Id == id);
                if (userOrgan != null && userOrgan.UserId != 0)
                {
                    long userId = userOrgan.UserId;
                    bool resetDefault = false;
                    // Notes whether this was the default before clearing the flag, so a
                    // replacement default can be chosen after the removal.
                    if (userOrgan.IsDefault)
                    {
                        userOrgan.IsDefault = false;
                        resetDefault = true;
                    }

                    if (!foreceDelete)
                    {
                        // Soft removal keeps the row but marks it expired as of now and Inactive,
                        // so expiry-filtered queries stop returning it.
                        userOrgan.ExpireUtcDate = DateTime.UtcNow;
                        userOrgan.Status = Lib.Data.Consts.DefaultStatus.Inactive;
                        ApplyUpdateIfUntracked(userOrgan);
                        await Context.SaveChangesAsync();
                    }
                    else
                    {
                        // Forced removal deletes the row outright instead of expiring it.
                        Context.Remove(userOrgan);
                        await Context.SaveChangesAsync();
                    }
                    if (resetDefault)
                    {
                        // Runs only after the removal has been saved, and its own changes get a
                        // separate save.
                        await SetLastOrganAsDefault(userId);
                        await Context.SaveChangesAsync();
                    }
                }
                if (!useSharedTransaction)
                {
                    trans.Commit();
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"error occured.\n {e.ToString()}");
                trans.Rollback();
                // Rethrows after rollback, so callers see the failure.
                throw;
            }
            finally
            {
                if (!useSharedTransaction)
                {
                    trans.Dispose();
                }
            }
        }

        public async Task RemoveUserOrgan(long userId, int organId, long roleId, bool foreceDelete = false,
            CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            bool useSharedTransaction = false;
            IDbContextTransaction trans;
            if (dbTransaction != null)
            {
                trans = Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
            }
            else
            {
                trans = Context.Database.BeginTransaction();
            }

            try
            {
                // Matches only a row that is not deleted, is Active and has not expired; a row
                // whose ExpireUtcDate passed a minute ago is not found, and the call changes
                // nothing.
                UserOrgan? userOrgan = await Context.Set<UserOrgan>().FirstOrDefaultAsync(x =>
                    x.UserId == userId && x.OrganId == organId && x.RoleId == roleId
                    && x.IsDeleted == false && x.Status == Lib.Data.Consts.DefaultStatus.Active
                    && x.ExpireUtcDate >= DateTime.UtcNow);
                if (userOrgan != null && userOrgan.UserId != 0)
                {
                    bool resetDefault = false;
                    if (userOrgan.IsDefault)
                    {
                        userOrgan.IsDefault = false;
                        resetDefault = true;
                    }

                    if (!foreceDelete)
                    {
                        userOrgan.ExpireUtcDate = DateTime.UtcNow;
                        userOrgan.Status = Lib.Data.Consts.DefaultStatus.Inactive;
                        ApplyUpdateIfUntracked(userOrgan);
                    }
                    else
                    {
                        Context.Remove(userOrgan);
                    }

                    if (resetDefault)
                    {
                        await SetLastOrganAsDefault(userId);
                    }

                    // Unlike the Id-based overload, a single save writes the removal and the
                    // default reset together.
                    await Context.SaveChangesAsync();
                }

                if (!useSharedTransaction)
                {
                    trans.Commit();
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"error occured.\n {e.ToString()}");
                trans.Rollback();
                throw;
            }
            finally
            {
                if (!useSharedTransaction)
                {
                    trans.Dispose();
                }
            }
        }

        public async Task<IList<UserOrgan>> GetOrgansByUser(long userId, bool activeOnly = true,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // AsNoTracking means the returned rows are detached, so editing them has no effect on
            // later SaveChangesAsync calls.
            IQueryable<UserOrgan> query = Context.Set<UserOrgan>().AsQueryable().Where(s => s.UserId.Equals(userId)).AsNoTracking();
            if (activeOnly)
            {
                // This filter checks only the expiry date, not Status or IsDeleted. A soft-removed
                // row has ExpireUtcDate set to its removal time, so it drops out of this result
                // once that time has passed.
                query = query.Where(x => x.ExpireUtcDate >= DateTime.UtcNow);
            }
            return await query.ToListAsync();
        }
    }
}
