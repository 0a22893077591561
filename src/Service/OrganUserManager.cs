/*
 * Extends ASP.NET Core Identity's user manager for OrganIdentityUser with lookups by WeChat union
 * id, provider alternate key and login, per-user extended key/value entries, and user-organ
 * memberships that carry a role and a default flag. Most methods check disposal or pass straight
 * through to the IOrganUserStore, usually with the manager's CancellationToken, which
 * AspNetUserManager takes from the current HTTP request. EditUserOrganRole and GetUsersByIds work
 * on the store's DbContext directly instead. Several write methods accept an optional
 * IDbContextTransaction and hand it to the store, so a caller can group them into one transaction.
 * The paging methods build an IQueryable and finish with ToPagedListAsync.
 */
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using System.Security.Claims;
using DRALAVAN.Lib.Authentication.OAuth2.Wechat;
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Data.PagedList;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service.Models;
using DRALAVAN.WebApi.Services.Models;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    public class OrganUserManager : AspNetUserManager<OrganIdentityUser>
    {

        /// <summary>
        /// Holds the same store instance given to the base constructor, typed as IOrganUserStore so
        /// the organ, extended-info and alternate-key methods can be reached; the base Store
        /// property only exposes IUserStore.
        /// </summary>
        private readonly IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long> _appUserStore;

        public OrganUserManager(IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long> store, IOptions<IdentityOptions> optionsAccessor, IPasswordHasher<OrganIdentityUser> passwordHasher, IEnumerable<IUserValidator<OrganIdentityUser>> userValidators, IEnumerable<IPasswordValidator<OrganIdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, IServiceProvider services, ILogger<OrganUserManager> logger)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            _appUserStore = store;
        }

        /// <summary>
        /// The same context the store writes through, and the one EditUserOrganRole and
        /// GetUsersByIds use, so changes made on it directly are saved together with store changes.
        /// </summary>
        public DbContext DbContext => _appUserStore.DbContext;

        public async Task<OrganIdentityUser> GetUserByWechatUnionId(string unionId)
        {
            var result = await _appUserStore.GetUserByWechatUnionId(unionId, CancellationToken);
            return result;
        }

        public async Task<OrganIdentityUser> GetUserByProviderAlterKey(string alterKey, string provider)
        {
            var result = await _appUserStore.GetUserByProviderAlterKey(alterKey, provider, CancellationToken);
            return result;
        }

        public async Task<OrganIdentityUser> GetUserByUserLogin(string key, string provider)
        {
            var result = await _appUserStore.GetUserByUserLogin(key, provider, CancellationToken);
            return result;
        }

        public async Task<OrganIdentityUser> GetUserWithExtendInfo(long userId)
        {
            // The navigation name ExtendInformations is passed so the store can load the user's
            // extended entries with the user; no cancellation token is passed here.
            var result = await _appUserStore.GetUserWithExtendInfo(userId, nameof(OrganIdentityUser.ExtendInformations));

            return result;
        }
        public async Task<IList<OrganIdentityUserExtendInfo>> GetExtendInfo(long userId)
        {
            return await _appUserStore.GetExtendInfoByUser(userId, CancellationToken);
        }
        public async Task<IList<OrganIdentityUserExtendInfo>> GetUserAppScope(long userId)
        {
            // Throws ObjectDisposedException if the manager has been disposed, before any store
            // call.
            ThrowIfDisposed();

            // The app scope is the subset of extended entries stored under this fixed key, so this
            // equals GetSpecificExtendInfo(userId, "urn:dralavan:identity:class").
            return await _appUserStore.GetSpecificExtendInfoByUser(userId, "urn:dralavan:identity:class");
        }

        public async Task<IList<OrganIdentityUserExtendInfo>> GetSpecificExtendInfo(long userId, string key)
        {
            ThrowIfDisposed();

            return await _appUserStore.GetSpecificExtendInfoByUser(userId, key);
        }

        public async Task<int> AddOrUpdateExtendInfo(long userId, Dictionary<string, string> data, string spliter = "|",
            bool matchExtTypeOnlyOnMerge = true, bool matchExtValueForSecondMatch = false, bool forceInsert = false
            )
        {
            // Unlike the overload below, this one inserts a fixed true before the separator and
            // keys the entries by one user id; the flags are forwarded unchanged and the store's
            // int result is returned as is.
            var result = await _appUserStore.AddOrUpdateExtendInfo(userId, data, true, spliter, matchExtTypeOnlyOnMerge
                , matchExtValueForSecondMatch, forceInsert, CancellationToken);
            return result;
        }

        public async Task<int> AddOrUpdateExtendInfo(IEnumerable<OrganIdentityUserExtendInfo> data,
            bool matchExtTypeOnlyOnMerge = true, bool matchExtValueForSecondMatch = false, bool forceInsert = false)
        {
            var result = await _appUserStore.AddOrUpdateExtendInfo(data, matchExtTypeOnlyOnMerge
                    , matchExtValueForSecondMatch, forceInsert, CancellationToken);
            return result;
        }

        public async Task<int> RemoveUserExtendInfo(long userId, IEnumerable<long> ids)
        {
            var result = await _appUserStore.RemoveUserExtendInfo(userId, ids);
            return result;
        }

        /// <summary>
        /// Takes a user id instead of a user object, so no user needs loading first.
        /// </summary>
        public async Task<bool> IsPhoneNumberConfirmedAsync(long userId)
        {
            var result = await _appUserStore.IsPhoneNumberConfirmedByUser(userId);
            return result;
        }

        public async Task<IList<UserOrgan>> GetOrgansByUser(long userId, bool activeOnly = true)
        {
            // With the default activeOnly true the store is asked only for active memberships.
            return await _appUserStore.GetOrgansByUser(userId, activeOnly, CancellationToken);
        }
        public async Task<UserOrgan> GetDefaultOrganByUser(long userId)
        {
            return await _appUserStore.GetDefaultOrganByUser(userId, CancellationToken);
        }
        public async Task<long> AddUserOrgan(UserOrgan userOrgan, IDbContextTransaction dbTransaction = null)
        {
            // FindByIdAsync takes the id as a string, so the long UserId is converted; a missing
            // user stops the insert with an ArgumentException ("user does not exist").
            var user = await _appUserStore.FindByIdAsync(userOrgan.UserId.ToString(), CancellationToken);
            if (user != null)
            {
                var result = await _appUserStore.AddUserOrgan(userOrgan, CancellationToken, dbTransaction);
                return result;
            }
            else
            {
                throw new ArgumentException("用户不存在");
            }
        }

        public async Task RemoveUserOrgan(long id, bool foreceDelete = false, IDbContextTransaction dbTransaction = null)
        {
            // Removes by membership id without first checking that the user exists, unlike the
            // overload below.
            await _appUserStore.RemoveUserOrgan(id, foreceDelete, default, dbTransaction);
        }
        public async Task RemoveUserOrgan(long userId, int organId, long roleId, bool foreceDelete = false, IDbContextTransaction dbTransaction = null)
        {
            var user = await _appUserStore.FindByIdAsync(userId.ToString(), CancellationToken);
            if (user != null)
            {
                await _appUserStore.RemoveUserOrgan(userId, organId, roleId, foreceDelete, default, dbTransaction);
            }
            else
            {
                throw new ArgumentException("用户不存在");
            }
        }
        public async Task<int> ChangeDefaultOrgan(int organId, long userId, IDbContextTransaction dbTransaction = null)
        {

            // The store call's outcome is not inspected; the method returns the organId it was
            // given.
            await _appUserStore.ChangeDefaultOrgan(organId, userId, CancellationToken, dbTransaction);

            return organId;

        }
        /// <summary>
        /// Changes a role by keeping history: the current membership is expired and loses its
        /// default flag, and a new default membership with the new role is added. Example: user 5
        /// in organ 3 moving from role 10 to role 12 keeps the role-10 row with ExpireUtcDate set
        /// to now, and gains a role-12 row copying its organ, display name, cooperation and
        /// business types, expiring 99 years later. With autoApplyChanges false nothing is saved
        /// here; both edits stay pending on DbContext until the caller saves.
        /// </summary>
        public async Task EditUserOrganRole(long userId, int organId, long roleId, long oldRoleId, string creator = "default", bool autoApplyChanges = true)
        {
            try
            {
                var dbContext = _appUserStore.DbContext;

                // get new role
                var roleToSet = await dbContext.Set<OrganRole>().FindAsync(roleId);

                // get current user organ
                var userOrgan = await _appUserStore.GetUserOrganByOrganId(userId, organId, oldRoleId, true);



                // Null-conditional access because either lookup may have returned null; the check
                // follows.
                Logger.LogDebug(
                    $">>>>>> Current userogan: {userOrgan?.Id}. current user role: {userOrgan?.RoleName}. role to set {roleToSet?.Name}");

                if (roleToSet != null && userOrgan != null)
                {
                    userOrgan.ExpireUtcDate = DateTime.UtcNow;
                    userOrgan.IsDefault = false;
                    
                    // add current userorgan
                    var newUserOrgan = new UserOrgan()
                    {
                        OrganId = userOrgan.OrganId,
                        UserId = userId,
                        DisplayName = userOrgan.DisplayName,
                        CooperationType = userOrgan.CooperationType,
                        BusinessType = userOrgan.BusinessType,
                        RoleId = roleToSet.Id,
                        RoleName = roleToSet.Name,
                        IsDefault = true,
                        IsDeleted = false,
                        CreateUtcTime = DateTime.UtcNow,
                        ExpireUtcDate = DateTime.UtcNow.AddYears(99),
                        Status = DefaultStatus.Default,
                        Creator = creator
                    };

                    dbContext.Set<UserOrgan>().Add(newUserOrgan);

                    if (autoApplyChanges)
                    {
                        await dbContext.SaveChangesAsync();
                    }
                }
                else
                {
                    // Raised when either the old membership or the new role is missing ("the
                    // user's organ or the role to set does not exist"), so nothing is changed.
                    throw new ArgumentException("用户所在机构或要设置的岗位不存在");
                }
            }
            catch (Exception exc)
            {
                // Only the stack trace is logged; the bare throw rethrows the original exception
                // with its stack intact.
                Logger.LogError(exc.StackTrace);
                throw;
            }

        }
        /// <summary>
        /// Works like the base AddLoginAsync but for OrganUserLogin: arguments are checked, the
        /// provider/key pair must be free, the store adds the login, and UpdateUserAsync runs the
        /// user validators and saves, returning their IdentityResult.
        /// </summary>
        public async Task<IdentityResult> AddAppUserLoginAsync(OrganIdentityUser user, OrganUserLogin login)
        {
            ThrowIfDisposed();
            if (login == null)
            {
                throw new ArgumentNullException(nameof(login));
            }
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }
            // Any existing owner of the provider/key pair, including this same user, makes the
            // call fail rather than add a duplicate.
            var existingUser = await FindByLoginAsync(login.LoginProvider, login.ProviderKey);
            if (existingUser != null)
            {
                Logger.LogWarning(4, "AddLogin for user failed because it was already associated with another user.");
                // Event id 4 is used for the log entry; no store write happens on this path.
                return IdentityResult.Failed(new IdentityError[1] { ErrorDescriber.LoginAlreadyAssociated() });
            }

            await _appUserStore.AddAppUserLogin(user, login, CancellationToken);
            return await UpdateUserAsync(user);
        }

        public async Task<IList<OrganUserLogin>> GetAppLoginsAsync(OrganIdentityUser user)
        {
            ThrowIfDisposed();
            // The null check throws from inside the conditional expression, so the store is only
            // called with a non-null user.
            return user == null
                ? throw new ArgumentNullException(nameof(user))
                : await _appUserStore.GetAppLoginAsync(user, CancellationToken);
        }

        public async Task UpdateProviderAlterKeyByUser(long userId, string provider, string alterKey,
            IDbContextTransaction dbTransaction = null)
        {
            ThrowIfDisposed();
            // Finds the login to update by user id and provider.
            await _appUserStore.UpdateProviderAlterKeyByUser(userId, provider, alterKey,
                CancellationToken, dbTransaction);
        }

        public async Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey,
            IDbContextTransaction dbTransaction = null)
        {
            ThrowIfDisposed();
            // Finds the login to update by the external provider key and provider, without knowing
            // the user id.
            await _appUserStore.UpdateProviderAlterKeyByExternalLogin(providerKey, provider, alterKey,
                CancellationToken, dbTransaction);
        }

        public async Task<List<long>> GetUserIdsByOrgan(int organId)
        {
            ThrowIfDisposed();
            return await _appUserStore.GetUserIdsByOrgan(organId);
        }


        public async Task<IPagedList<OrganIdentityUser>> GetPagedUsers(int pageIndex = 1
    , int pageSize = 10, int indexFrom = 1)
        {
            ThrowIfDisposed();
            // Pages over the base Users query as is, with no filter or ordering added here.
            var result = await Users.ToPagedListAsync(pageIndex, pageSize, indexFrom, CancellationToken);
            return result;
        }

        public async Task<IPagedList<OrganIdentityUser>> GetPagedUsersByOrgan(int organId, int pageIndex = 1
    , int pageSize = 10, int indexFrom = 1)
        {
            ThrowIfDisposed();

            // Paging runs over the store's organ-filtered query; the manager's CancellationToken
            // is not passed.
            var result = await _appUserStore.GetUsersQureryByOrgan(organId)
                .ToPagedListAsync(pageIndex, pageSize, indexFrom);
            return result;

        }

        public async Task<IEnumerable<OrganUserDto>> GetUsersByIds(IEnumerable<long> ids)
        {
            ThrowIfDisposed();

            // The ids are translated into an IN filter; AsNoTracking fits because only DTOs leave
            // the method. An empty ids collection gives an empty list, and results come back
            // sorted by FullName.
            var users = await _appUserStore.DbContext.Set<OrganIdentityUser>()
                .Where(x => ids.Contains(x.Id))
                .AsNoTracking()
                .Select(x => new OrganUserDto
                {
                    Id = x.Id,
                    UserName = x.UserName,
                    PhoneNumber = x.PhoneNumber,
                    FullName = x.FullName,
                    Gender = x.Gender,
                    Status = x.Status,

                    TenantId = x.TenantId,
                    OrganTenantId = x.OrganTenantId,
                    UserAccessType = x.UserAccessType,

                })
                .OrderBy(x => x.FullName)
                .ToListAsync();

            return users;
        }

        /// <summary>
        /// Filtering by predicate and organId and the verbose flag are passed to the store's query;
        /// sorting and the DTO projection happen here.
        /// </summary>
        public async Task<IPagedList<OrganUserDto>> GetPagedUsers(
      Expression<Func<OrganIdentityUser, bool>> predicate = null, int? organId = null, int pageIndex = 1
          , int pageSize = 10, int indexFrom = 1, bool verbose = false, bool activeOrgansOnly = true, int order = 0)
        {
            ThrowIfDisposed();

            IQueryable<OrganIdentityUser> query = _appUserStore.GetUserQuery(predicate, organId, verbose)
            .AsNoTracking();
            // order is an int compared against OrganUserQueryOrder members cast to int; any value
            // not matching a listed member leaves the store query's order untouched.
            query = order switch
            {
                (int)OrganUserQueryOrder.CreatedTimeDesc => query.OrderByDescending(x => x.CreatedUTCTime),
                (int)OrganUserQueryOrder.CreatedTimeAsce => query.OrderBy(x => x.CreatedUTCTime),
                (int)OrganUserQueryOrder.IdDecs => query.OrderByDescending(x => x.Id),
                (int)OrganUserQueryOrder.IdAsce => query.OrderBy(x => x.Id),
                (int)OrganUserQueryOrder.FullNameAsce => query.OrderBy(x => x.FullName),
                (int)OrganUserQueryOrder.UserNameAsce => query.OrderBy(x => x.UserName),
                _ => query,
            };

            // The DTO projection runs in the database; when verbose is false both nested
            // collections are null instead of empty, so callers must check for null.
            var result = await query
            .Select(x => new OrganUserDto
            {
                Id = x.Id,
                UserName = x.UserName,
                PhoneNumber = x.PhoneNumber,
                FullName = x.FullName,
                Gender = x.Gender,
                Status = x.Status,

                TenantId = x.TenantId,
                OrganTenantId = x.OrganTenantId,
                UserAccessType = x.UserAccessType,

                ExtendInformations = verbose ? x.ExtendInformations.Select(e => new OrganIdUserExtendInfoDto
                {
                    Id = e.Id,
                    ExtType = e.ExtType,
                    ExtValue = e.ExtValue,
                    ExtValueAppend = e.ExtValueAppend,

                })
                    .ToList() : null,

                UserOrgans = verbose ? x.Organs
                    .Where(o => activeOrgansOnly ? o.ExpireUtcDate >= DateTime.UtcNow : true)
                    .Select(o => new UserOrganDto
                    {
                        OrganId = o.OrganId,
                        OrganName = o.DisplayName,
                        RoleId = o.RoleId,
                        RoleName = o.RoleName,
                        IsDefault = o.IsDefault,
                    })
                    .ToList() : null
            })
            .ToPagedListAsync(pageIndex, pageSize, indexFrom);
            return result;

        }

        public async Task<IPagedList<OrganInfo>> GetPagedOrgans(int organId, int pageIndex = 1
    , int pageSize = 10, int indexFrom = 1)
        {
            ThrowIfDisposed();
            // Pages over the organ query the store builds from organId; the query is run only by
            // ToPagedListAsync.
            var result = await _appUserStore.GetOrganQueryable(organId).ToPagedListAsync(pageIndex, pageSize, indexFrom);
            return result;

        }
    }
}
