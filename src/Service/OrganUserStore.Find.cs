using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public partial class OrganUserStore : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>
    {
        /// <summary>
        /// Finds and returns a user, if any, who has the specified <paramref name="alterKey" />.
        /// </summary>
        /// <param name="alterKey"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken">The <see cref="T:System.Threading.CancellationToken" /> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task`1" /> that represents the asynchronous operation, containing the user matching the specified <paramref name="alterKey" /> if it exists.
        /// </returns>
        public async Task<OrganIdentityUser> FindByWechatAlterKeyAsync(string alterKey, string provider, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // The interface is looked up by simple name at run time, so renaming the interface
            // without updating this string makes every call log a warning and return null.
            if (typeof(OrganUserLogin).GetInterface("IWechatOpenUserLogin") == null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(OrganUserLogin)} not implementing IWechatOpenUserLogin.Return null.");
                return null;
            }
            // Each user-login pair counts separately, so one user with several matching logins
            // still yields only the first row.
            var byLoginQuery = UserLogins.Where(s => s.ProviderAlterKey.Equals(alterKey) && s.LoginProvider == provider);
            // No cancellation token is passed here, so cancellation is only checked before the
            // query starts.
            var usersWithLogin = await Users.Join(
    byLoginQuery,
    user => user.Id,
    login => login.UserId,
    (user, login) => user
).FirstOrDefaultAsync();
            return usersWithLogin;
        }

        /// <summary>
        /// Finds and returns a user, if any, who has the specified <paramref name="key" />.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken">The <see cref="T:System.Threading.CancellationToken" /> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task`1" /> that represents the asynchronous operation, containing the user matching the specified <paramref name="key" /> if it exists.
        /// </returns>
        public async Task<OrganIdentityUser> FindByLoginKeyAsync(string key, string provider, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            var byLoginQuery = UserLogins.Where(s => s.ProviderKey == key && s.LoginProvider == provider);
            // The join keeps only users that own a login row with both this provider and this key.
            // With no match the result is null, and with several the first returned row wins, in
            // no stated order.
            var usersWithLogin = await Users.Join(
    byLoginQuery,
    user => user.Id,
    login => login.UserId,
    (user, login) => user
).FirstOrDefaultAsync();
            return usersWithLogin;
        }

        /// <summary>
        /// Finds and returns a user, if any, who has the specified <paramref name="unionId" />.
        /// </summary>
        /// <param name="unionId"></param>
        /// <param name="cancellationToken">The <see cref="T:System.Threading.CancellationToken" /> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task`1" /> that represents the asynchronous operation, containing the user matching the specified <paramref name="unionId" /> if it exists.
        /// </returns>
        public async Task<OrganIdentityUser> FindByWechatUnionIdAsync(string unionId, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // This interface is also looked up by name, and it is checked on the user type rather
            // than the login type. When it is missing, the method returns null instead of
            // throwing, so callers see the same result as "no such user".
            if (typeof(OrganIdentityUser).GetInterface("IWechatOpenUser") == null)
            {
                _logger.LogWarning($"[AppUserStore] {typeof(OrganIdentityUser)} not implementing IWechatOpenUser.Return null.");
                return null;
            }
            // Equals on the translated column becomes an SQL equality, so a null unionId matches
            // no row rather than throwing.
            var byUnionIdQuery = Users.Where(s => s.WechatUnionId.Equals(unionId));

            return await byUnionIdQuery.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Retrieves the ids of the roles the specified <paramref name="user" /> is a member of.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cancellationToken">The <see cref="T:System.Threading.CancellationToken" /> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="T:System.Threading.Tasks.Task`1" /> that represents the asynchronous operation, containing a list of role ids the
        /// user is a member of.
        /// </returns>
        public async Task<IList<long>> GetUserRoleIds(OrganIdentityUser user, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            var userId = user.Id;
            // The join with Roles drops user-role rows whose role no longer exists, so only ids of
            // existing roles are returned. A user with no roles gets an empty list, not null.
            var query = from userRole in UserRoles
                        join role in Roles on userRole.RoleId equals role.Id
                        where userRole.UserId.Equals(userId)
                        select role.Id;
            return await query.ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Finds a list of extend infomation of a user with a matching extend type
        /// </summary>
        /// <param name="userId">The user identity whose extend information to retrieve</param>
        /// <param name="type">The extend type to retrieve for the specified user</param>
        /// <param name="cancellationToken">The <see cref="System.Threading.CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The extend information of a user with a matching extend type, or an empty list if no extend information exists with a matching key.</returns>
        public async Task<IList<OrganIdentityUserExtendInfo>> FindUserExtendInfosAsync(long userId, string type, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // No tracking: the returned entities are detached, so edits to them are not saved by
            // this context unless they are attached again. An unmatched type gives an empty list.
            return await Context.Set<OrganIdentityUserExtendInfo>().AsNoTracking().Where(s => s.UserId.Equals(userId) && s.ExtType == type).ToListAsync();

        }
        /// <summary>
        /// Loads one organisation membership row for a user, organisation and role, or null when
        /// there is none.
        /// </summary>
        public async Task<UserOrgan> GetUserOrgan(long userId, int organId, long roleId, CancellationToken cancellationToken, bool tracking)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Use tracking only when the caller will modify and save the membership. The
            // no-tracking branch returns a detached copy.
            if (tracking)
            {
                // A match needs all three keys, so a user with several roles in one organisation
                // has one row per role. The result is null when none matches.
                return await this.UserOrgans.AsTracking().FirstOrDefaultAsync(c => c.UserId == userId && c.OrganId == organId && c.RoleId == roleId, cancellationToken);

            }
            return await this.UserOrgans.AsNoTracking().FirstOrDefaultAsync(c => c.UserId == userId && c.OrganId == organId && c.RoleId == roleId, cancellationToken);

        }
    }

}
