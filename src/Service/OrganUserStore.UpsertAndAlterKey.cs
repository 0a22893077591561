/*
 * Extends the organ user store with two database writes. One upserts per-user extension records,
 * choosing which columns identify an existing row and which columns are then overwritten; rows
 * with no match are inserted. The other stores a new alternate key on a parent user and on that
 * user's logins for one provider. It saves inside either a caller-supplied transaction or one it
 * opens, commits and disposes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;
using LinqKit;
using DRALAVAN.Lib.Identity.Organ.Service.Models;
using System.Linq.Expressions;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>
    {
        /// <summary>
        /// The flags choose the match key, and matchExtTypeOnly wins when both are true. Example:
        /// with both false, a record for user 5 whose ExtType and ExtValueAppend equal those of a
        /// stored row replaces only that row's ExtValue. Returns the count reported by RunAsync.
        /// </summary>
        private async Task<int> UpsertUserExtends(IEnumerable<OrganIdentityUserExtendInfo> entities, bool matchExtTypeOnly = false, bool matchExtValueForSecondMatch = false, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            Expression<Func<OrganIdentityUserExtendInfo, object>> matchKey;
            Expression<Func<OrganIdentityUserExtendInfo, OrganIdentityUserExtendInfo, OrganIdentityUserExtendInfo>> updateCondition;

            if (matchExtTypeOnly)
            {
                //根据 UserId ExtType 匹配, 更新 ExtValue 和 ExtValueAppend
                matchKey = c => new { c.UserId, c.ExtType };
                // On a match, only the columns set in this initializer are overwritten; the rest
                // keep their stored values.
                updateCondition = (dst, src) => new OrganIdentityUserExtendInfo
                {
                    ExtValue = src.ExtValue,
                    ExtValueAppend = src.ExtValueAppend,
                };
            }
            else if (matchExtValueForSecondMatch)
            {
                //根据 UserId ExtType ExtValue 匹配, 只更新 ExtValueAppend
                matchKey = c => new { c.UserId, c.ExtType, c.ExtValue };
                // ExtValue is part of the key here, so only ExtValueAppend can change.
                updateCondition = (dst, src) => new OrganIdentityUserExtendInfo
                {
                    ExtValueAppend = src.ExtValueAppend,
                };
            }
            else
            {
                //根据 UserId ExtType ExtValueAppend 匹配, 只更新 ExtValue
                matchKey = c => new { c.UserId, c.ExtType, c.ExtValueAppend };
                updateCondition = (dst, src) => new OrganIdentityUserExtendInfo
                {
                    ExtValue = src.ExtValue,
                };
            }

            //没有匹配到时插入新对象
            return await Context.Set<OrganIdentityUserExtendInfo>().UpsertRange(entities)
                .On(matchKey)
                .WhenMatched(updateCondition)
                .RunAsync(cancellationToken);
        }

        /// <summary>
        /// Writes alterKey to the user's WechatUnionId and to ProviderAlterKey on each of that
        /// user's logins for the given provider, all in one save. A null user skips the edits but
        /// still saves and commits.
        /// </summary>
        public async Task NewChildAndPatchParentWechatAsync(OrganIdentityUser user, string provider, string alterKey, IDbContextTransaction? dbTransaction = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();

            bool useSharedTransaction = false;
            IDbContextTransaction transaction;
            if (dbTransaction != null)
            {
                // Enlists this context in the caller's transaction; the caller then owns commit
                // and disposal.
                transaction = Context.Database.UseTransaction(dbTransaction.GetDbTransaction());
                useSharedTransaction = true;
            }
            else
            {
                // No transaction was given, so this method opens one and must commit and dispose
                // it itself.
                transaction = Context.Database.BeginTransaction();
            }
            try
            {


                #region 更新 家长用户信息
                if (user != null)
                {
                    user.WechatUnionId = alterKey;
                    // Flags this column as modified so the save writes it.
                    Context.Entry(user).Property(p => p.WechatUnionId).IsModified = true;

                    // Covers each login of this user for the given provider, flagging its
                    // alternate key column the same way.
                    foreach (var login in UserLogins.Where(s => s.UserId.Equals(user.Id) && s.LoginProvider == provider))
                    {
                        login.ProviderAlterKey = alterKey;
                        Context.Entry(login).Property(p => p.ProviderAlterKey).IsModified = true;
                    }
                }


                await Context.SaveChangesAsync();

                // With a shared transaction nothing is committed here; the changes last only once
                // the caller commits.
                if (!useSharedTransaction)
                {
                    transaction.Commit();
                }

                #endregion
            }
            catch (Exception ex)
            {
                _logger.LogError($"error occured.\n {ex.ToString()}");
                // Undoes the whole save, then rethrows so the caller sees the failure.
                transaction.Rollback();
                throw;
            }
            finally
            {
                // Disposes only a transaction this method opened; a shared one stays open for the
                // caller.
                if (!useSharedTransaction)
                {
                    transaction.Dispose();
                }
            }
        }
    }
}
