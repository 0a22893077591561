/*
 * Manages a user's organ membership rows in UserOrgans: looking them up, choosing which one is the
 * user's default, and listing the users who belong to an organ. ChangeDefaultOrgan wraps
 * ChangeDefaultOrganHandler in a transaction. The handler calls CancelCurrentDefaultOrgan to clear
 * the old default and then marks the new one. These helpers and SetLastOrganAsDefault only stage
 * changes on the shared Context, through ApplyUpdateIfUntracked. Nothing is written until
 * SaveChangesAsync runs. The membership queries treat a row as current only while its
 * ExpireUtcDate is at or after the current UTC time.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Security.Claims;
using DRALAVAN.Lib.Data.Core.Extensions;
using DRALAVAN.Lib.Data.Core.Models.Query;
using DRALAVAN.Lib.Data.Expressions;
using DRALAVAN.Lib.Data.Extensions;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service {
    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long> {

        #region 获取关联对象

        /// <summary>
        /// 从数据库中获取指定用户的所属机构对象
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<UserOrgan?> GetUserOrganByOrganId(long userId, int organId, long roleId, bool tracking = false, CancellationToken cancellationToken = default) {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // All three of user, organ and role must match. If several rows match,
            // FirstOrDefaultAsync returns whichever comes first, since no ordering is applied.
            var q = UserOrgans.Where(s => s.UserId.Equals(userId) && s.OrganId.Equals(organId) && s.RoleId.Equals(roleId));
            // With tracking true, the returned entity is tracked by Context, so edits made to it
            // are saved by a later SaveChangesAsync.
            if (!tracking) {
                q = q.AsNoTracking();
            }
            return await q.FirstOrDefaultAsync();
        }

        /// <summary>
        /// 获取用户当前所在机构
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<UserOrgan?> GetDefaultOrganByUser(long userId, CancellationToken cancellationToken = default) {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // This is a no-tracking read, so changes to the returned row are not saved by this
            // context's SaveChangesAsync.
            return await UserOrgans.Where(s => s.UserId.Equals(userId) && s.IsDefault == true)
                .AsNoTracking()
                .FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// 更换当前机构
        /// 并广播当前机构更换情况
        /// 
        /// </summary>
        /// <param name="organId"></param>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="dbTransaction">如果外部有开启事务的话则将事务传入</param>
        /// <returns></returns>
        public async Task ChangeDefaultOrgan(int organId, long userId, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null) {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // This flag records who owns the transaction. When the caller passes one in, this
            // method enlists in it but never commits, rolls back or disposes it.
            bool useSharedTransaction = false;
            IDbContextTransaction trans;
            if (dbTransaction != null) {
                // Binds the context to the caller's underlying DbTransaction, so the
                // SaveChangesAsync below runs inside it.
                await Context.Database.UseTransactionAsync(dbTransaction.GetDbTransaction(), cancellationToken);
                trans = dbTransaction;
                useSharedTransaction = true;
            } else {
                trans = await Context.Database.BeginTransactionAsync(cancellationToken);
            }
            try {
                // The handler only stages edits. If the target row is missing or expired, it
                // stages nothing, and the commit succeeds with no changes.
                await ChangeDefaultOrganHandler(organId, userId, cancellationToken);
                await Context.SaveChangesAsync();
                if (!useSharedTransaction) {
                    await trans.CommitAsync(cancellationToken);
                }
            } catch (Exception ex) {
                _logger.LogError("error occured.\n " + ex.ToString());
                if (!useSharedTransaction && trans != null) {
                    await trans.RollbackAsync(cancellationToken);
                }
                throw;
            } finally {
                if (!useSharedTransaction && trans != null) {
                    await trans.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// 将当前设置为默认机构的移除
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task CancelCurrentDefaultOrgan(long userId, CancellationToken cancellationToken = default) {
            // Only the first matching default row is cleared. Any further rows flagged as default
            // keep their flag.
            var curOrgan = await UserOrgans.Where(s => s.IsDefault && s.UserId.Equals(userId) && !s.IsDeleted).FirstOrDefaultAsync(cancellationToken);
            if (curOrgan != null) {
                // A row whose Id is 0 is left unchanged.
                if (!curOrgan.Id.Equals(0)) {
                    curOrgan.IsDefault = false;
                    this.ApplyUpdateIfUntracked(curOrgan);
                }
            }
        }

        /// <summary>
        /// 修改应用的数据更改
        /// </summary>
        /// <param name="organId"></param>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<UserOrgan?> ChangeDefaultOrganHandler(int organId, long userId, CancellationToken cancellationToken = default) {
            // The target must belong to the user and be unexpired. IsDeleted and Status are not
            // checked here. For example, a row that expired yesterday yields null, so the current
            // default stays in place and null is returned.
            var organ = await UserOrgans.FirstOrDefaultAsync(s => s.OrganId.Equals(organId) && s.UserId.Equals(userId) && s.ExpireUtcDate >= DateTime.UtcNow, cancellationToken);

            _logger.LogDebug($"[CHANGE DEFAULT USER ORGAN] organid: {organId} userId: {userId}");
            if (organ != null && !organ.Id.Equals(0)) {
                // Clearing first keeps the staged state at one default per user. If the target is
                // already the default, both tracking queries resolve to the same entity instance,
                // so it is set false and then back to true.
                await CancelCurrentDefaultOrgan(userId);
                organ.IsDefault = true;
                this.ApplyUpdateIfUntracked(organ);
            } else {
                _logger.LogWarning("[CHANGE DEFAULT USER ORGAN]organ to set not exist.");
            }
            return organ;
        }

        /// <summary>
        /// 设置最近创建的一个为默认机构，而不是随便找一个将其设置为默认
        /// </summary>
        /// <returns></returns>
        private async Task SetLastOrganAsDefault(long userId, CancellationToken cancellationToken = default) {
            // Candidates must be non-default, not deleted, in Normal status and unexpired. Among
            // valid rows created earlier and later, the later one wins. The existing default is
            // neither cleared nor saved here.
            var organ = await UserOrgans.Where(x => x.UserId == userId && !x.IsDefault && !x.IsDeleted && x.Status == DRALAVAN.Lib.Data.Consts.DefaultStatus.Normal && x.ExpireUtcDate >= DateTime.UtcNow)
                .OrderByDescending(x => x.CreateUtcTime)
                .FirstOrDefaultAsync(cancellationToken);

            if (organ != null) {
                organ.IsDefault = true;
                this.ApplyUpdateIfUntracked(organ);
            }
        }

        #endregion

        /// <summary>
        /// New user-role links start in Normal status.
        /// </summary>
        protected override OrganUserRole CreateUserRole(OrganIdentityUser user, OrganRole role) {
            return new OrganUserRole() {
                UserId = user.Id,
                RoleId = role.Id,
                Status = DRALAVAN.Lib.Data.Consts.DefaultStatus.Normal
            };
        }
        #region 机构用户查询相关代码

        /// <summary>
        /// 获取某个机构里的人员查询对象
        /// </summary>
        /// <param name="organId"></param>
        /// <returns></returns>
        public IQueryable<long> GetUserIdsQueryByOrgan(int organId) {
            // The query is returned unexecuted, so callers can compose on it. Only expiry and
            // organ are filtered, not deletion or status.
            return UserOrgans.AsNoTracking()
                .Where(uo => uo.ExpireUtcDate >= DateTime.UtcNow
                    && uo.OrganId == organId)
                .Select(x => x.UserId);
        }

        /// <summary>
        /// 根据机构ID获取用户的id列表
        /// </summary>
        /// <param name="organId"></param>
        /// <returns></returns>
        public async Task<List<long>> GetUserIdsByOrgan(int organId) {
            var query = GetUserIdsQueryByOrgan(organId);
            return await query.ToListAsync();
        }

        /// <summary>
        /// 获取指定机构下的所有用户
        /// </summary>
        /// <param name="organId"></param>
        /// <returns></returns>
        public async Task<List<OrganIdentityUser>> GetUsersByOrgan(int organId) {
            var userIdsQuery = GetUserIdsQueryByOrgan(organId);
            // The id subquery is composed into the users query, so EF Core sends one database
            // query and no id list is loaded first.
            return await Users.AsNoTracking().Where(x => userIdsQuery.Contains(x.Id)).ToListAsync();
        }

        /// <summary>
        /// 查询某个机构下所有用户的查询对象
        /// </summary>
        /// <param name="organId"></param>
        /// <returns></returns>
        public IQueryable<OrganIdentityUser> GetUsersQureryByOrgan(int organId) {
            var userIdsQuery = GetUserIdsQueryByOrgan(organId);
            // This applies the same filter as GetUsersByOrgan but leaves execution to the caller.
            return Users.AsNoTracking().Where(x => userIdsQuery.Contains(x.Id));
        }
        #endregion
    }
}
