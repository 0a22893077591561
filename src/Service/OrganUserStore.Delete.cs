/*
 * Removes a user's live membership in an organization, either as a soft delete (the record is
 * expired and marked deleted) or as a physical removal, inside a database transaction that is
 * either opened here or joined from the caller. When the removed membership was the default one,
 * SetLastOrganAsDefault is awaited before the single save. Two private helpers find a user by
 * login provider key or by id, then hand that user and a new alternate key to
 * NewChildAndPatchParentWechatAsync.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using DRALAVAN.Lib.Data.DbUtility;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service{


    /// <summary>
    /// 基于EntityFrameworkCore 的Organ 用户存储实现
    /// </summary>
    public partial class OrganUserStore : UserStore
        < OrganIdentityUser
        , OrganRole
        , OrganUserIdentityDbContext
        , long
        , OrganUserClaim
        , OrganUserRole
        , OrganUserLogin
        , OrganUserToken
        , OrganRoleClaim
        >,
        IOrganUserStore
        <OrganIdentityUser
        , OrganIdentityUserExtendInfo
        , OrganUserLogin
        , long
        >
    {

        /// <summary>
        /// 删除用户组织
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="organId"></param>
        /// <param name="roleId"></param>
        /// <param name="foreceDelete">是否强制删除</param>
        /// <param name="cancellationToken"></param>
        /// <param name="dbTransaction"></param>
        /// <returns></returns>
        public async Task DeleteAsync(long userId, int organId, long roleId,bool foreceDelete, CancellationToken cancellationToken, IDbContextTransaction? dbTransaction = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            bool useSharedTransaction = false;
            IDbContextTransaction dbTrans;
            if (dbTransaction != null)
            {
                #region 组织默认状态切换数据库事务应对
                // Joining the caller's underlying DbTransaction makes this context share it. The
                // flag stops this method from committing or disposing a transaction it does not
                // own.
                dbTrans = Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
                #endregion
            }
            else
            {
                dbTrans = Context.Database.BeginTransaction();

            }
            try
            {
                // Only a live record matches: not deleted, status 1, and not yet expired. For
                // example, a record whose ExpireUtcDate is one second in the past is skipped,
                // nothing changes, and a transaction opened here is still committed empty.
                var record = Context.Set<UserOrgan>()
                .FirstOrDefault(x =>
                x.UserId == userId &&
                x.OrganId == organId &&
                x.RoleId == roleId &&
                !x.IsDeleted &&
                (int)x.Status == 1 &&
                x.ExpireUtcDate >= DateTime.UtcNow
                );
                if (record != null && record.UserId != default)
                {
                    bool isDefault = false;
                    #region 删除默认用户组织则修改最近登录组织记录为默认对象（若有也进行更新）.
                    if (record.IsDefault == true)
                    {
                        // The default flag is cleared before either branch, so a soft-deleted
                        // record is saved as non-default.
                        record.IsDefault = false;
                        isDefault = true;
                    }
                    #endregion
                    if (!foreceDelete)
                    {
                        // Expiring the record now means the lookup above no longer matches it on
                        // later calls.
                        record.ExpireUtcDate = DateTime.UtcNow;
                        record.Status = DRALAVAN.Lib.Data.Consts.DefaultStatus.Deleted;
                        ApplyUpdateIfUntracked(record);
                    }
                    else
                    {
                        Context.Remove(record);
                    }

                    if (isDefault)
                    {
                        // This is awaited before SaveChangesAsync, so any changes it tracks are
                        // written in the same save and transaction.
                        await SetLastOrganAsDefault(userId, default);
                    }
                    await Context.SaveChangesAsync(default);
                }
                if (!useSharedTransaction)
                {
                    #region 非外部传入的数据库事务，保存后进行提交
                    // Only a transaction opened here is committed. A shared one is left for its
                    // owner to commit.
                    dbTrans.Commit();
                    #endregion
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("error occured.\n " + ex.ToString());
                // Rollback also runs on a shared transaction, so a failure here undoes the
                // caller's earlier work in it. The exception is then rethrown.
                dbTrans.Rollback();
                throw;
            }
            finally
            {
                if (!useSharedTransaction)
                {
                    // A shared transaction is left undisposed because its caller still uses it.
                    dbTrans.Dispose();
                }
            }

        }
        async Task UpdateProviderAlterKeyByProviderKey(string providerKey, string provider, string alterKey, CancellationToken cancellationToken, IDbContextTransaction? dbTransaction)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            var user = await GetUserByUserLogin(providerKey,provider, cancellationToken);
            await NewChildAndPatchParentWechatAsync(user, provider, alterKey, dbTransaction, cancellationToken);
        }
        async Task UpdateProviderAlterKeyByUserId(long userId, string provider, string alterKey, CancellationToken cancellationToken, IDbContextTransaction? dbTransaction)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // No match yields null, which is passed on unchanged.
            var user = await Users.FirstOrDefaultAsync(u => u.Id.Equals(userId), default);
            await NewChildAndPatchParentWechatAsync(user, provider, alterKey, dbTransaction, cancellationToken);
        }
    }
}
