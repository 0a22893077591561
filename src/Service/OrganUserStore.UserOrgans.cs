using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Runtime.ExceptionServices;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long,
        OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>, IOrganUserStore<OrganIdentityUser,
        OrganIdentityUserExtendInfo, OrganUserLogin, long>
    {
        /// <summary>
        /// 以指定的 organId 为该 user 修改默认组织，并保存更改
        /// </summary>
        /// <param name="organId"></param>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="dbTransaction"></param>
        /// <returns></returns>
        public async Task ChangeUserDefaultOrgan(int organId, long userId, CancellationToken cancellationToken,
            IDbContextTransaction dbTransaction = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            var useSharedTransaction = false;
            // Use the caller's transaction when one is passed; otherwise open a transaction that
            // this method owns and must commit, roll back and dispose itself.
            var transaction = dbTransaction ?? await this.Context.Database.BeginTransactionAsync(cancellationToken);
            if (dbTransaction != null)
            {
                // Enlist the context in the caller's transaction so the changes from the handler
                // and SaveChangesAsync join it; the caller keeps control of commit and rollback.
                await this.Context.Database.UseTransactionAsync(dbTransaction.GetDbTransaction(), cancellationToken);
                // The transaction belongs to the caller, so the commit, rollback and dispose steps
                // below are skipped.
                useSharedTransaction = true;
            }

            try
            {
                // The handler only changes tracked entities; nothing reaches the database until
                // SaveChangesAsync runs inside the transaction.
                await this.ChangeDefaultOrganHandler(organId, userId, cancellationToken);

                await this.Context.SaveChangesAsync();

                // Commit only a transaction this method opened; a caller's transaction stays open
                // so the caller can do more work in it.
                if (!useSharedTransaction)
                {
                   await  transaction.CommitAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"error occured.\n {ex}");

                // Roll back only an owned transaction; with a caller's transaction, the exception
                // reaches the caller, who decides whether to roll back.
                if (!useSharedTransaction && transaction != null)
                {
                   await  transaction.RollbackAsync(cancellationToken);
                }

                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace while
                // passing the exception on unchanged.
                ExceptionDispatchInfo.Capture(ex).Throw();

            }
            finally
            {
                // Dispose only an owned transaction; disposing a caller's transaction would end it
                // before the caller is done with it.
                if (!useSharedTransaction && transaction != null)
                {
                   await transaction.DisposeAsync();
                }
            }

        }

        /// <summary>
        /// Gets all the current <see cref="OrganUserLogin"/> instances the specified user identifier.
        /// </summary>
        /// <param name="user">The user whose logins should be returned.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="Task{TResult}"/> that contains the operation result.</returns>
        public async Task<IList<OrganUserLogin>> GetLoginsAsync(OrganIdentityUser user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var userId = user.Id;
            // AsNoTracking means the returned logins are detached, so changes made to them are not
            // saved by a later SaveChangesAsync.
            var query = from l in UserLogins.AsNoTracking() where l.UserId.Equals(userId) select l;
            return await query.ToListAsync(cancellationToken);
        }

        /// <summary>
        /// 获取用户的默认组织 
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<UserOrgan> GetDefaultUserOrganAsync(long userId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            // FirstOrDefaultAsync returns null when the user has no default organisation; if
            // several rows are marked default, only one of them comes back.
            return await Context.Set<UserOrgan>().AsQueryable().Where(s => s.UserId.Equals(userId) && s.IsDefault == true).AsNoTracking().FirstOrDefaultAsync();

        }

        /// <summary>
        /// 获取用户已加入的所有组织
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="activeOnly">只获取未过期的组织</param>
        /// <returns></returns>
        public async Task<IList<UserOrgan>> GetUserOrgans(long userId, CancellationToken cancellationToken, bool activeOnly = false)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            var query= Context.Set<UserOrgan>().AsQueryable().Where(s => s.UserId.Equals(userId)).AsNoTracking();
            
            if(activeOnly)
            {
                // A row whose ExpireUtcDate equals the current UTC time still counts as active,
                // because the comparison is >=.
                query= query.Where(x=>x.ExpireUtcDate>=DateTime.UtcNow);
            }

            return await query.ToListAsync();

        }

        /// <summary>
        /// 获取用户已加入的所有组织
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IList<OrganIdentityUserExtendInfo>> GetUserOrganInfos(long userId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            return await Context.Set<OrganIdentityUserExtendInfo>().AsQueryable().Where(s => s.UserId.Equals(userId)).AsNoTracking().ToListAsync();
        }              

#if ORGAN_MEMBER_SETS // Left out of the build: no context of this version has the three sets it reads.
        /// <summary>
        /// 获取指定用户已加入组织涉及的所有角色id
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IList<long>> GetRoleIdAsync(OrganIdentityUser user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The id goes through ConvertIdFromString before it is compared with member UserId
            // values.
            var userid = ConvertIdFromString(user.Id);
            return await Task.Run(() =>
            {
                // The three queries cover direct child-organ membership, child-organ members whose
                // organ also appears in MainOrganMembers, and direct main-organ membership. Union
                // removes duplicates, so a role reached by more than one path appears only once,
                // and an empty list means no path was found.
                var roles = (from s in Context.ChildOrganMembers.AsNoTracking()
                             where s.UserId == userid
                             join g in Context.OrganRoles.AsNoTracking() on s.OrganId equals g.OrganId
                             select g.RoleId ).Union((from o in Context.ChildOrganMembers.AsNoTracking()
                                                      where o.UserId == userid
                                                      join r in Context.MainOrganMembers.AsNoTracking() on o.OrganId equals r.OrganId
                                                      join rs in Context.OrganRoles.AsNoTracking() on r.OrganId equals rs.OrganId
                                                      select rs.RoleId)).Union((from q in Context.MainOrganMembers.AsNoTracking()
                                                                                where q.UserId == userid
                                                                                join s in Context.OrganRoles.AsNoTracking() on q.OrganId equals s.OrganId
                                                                                select s.RoleId)
                                                                                ).ToList();
                // The synchronous ToList runs inside Task.Run, so the blocking database query
                // happens on a thread-pool thread and not on the caller's thread.
                return roles;
            });

        }
#endif

    }
}
