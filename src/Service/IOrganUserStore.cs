using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Linq.Expressions;
using DRALAVAN.Lib.Data.DbUtility;
using DRALAVAN.Lib.Entity;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service
{
    /// <summary>
    /// User store that extends the Identity user store with extended info records, app logins with
    /// alternate keys, and user-to-organisation links, all on one shared DbContext.
    /// </summary>
    public interface IOrganUserStore<TUser, TUserExtends ,TUserLogin, TKey> : IUserStore<TUser>
    where TUser : IdentityUser<TKey>
    where TUserExtends: BaseEntity<TKey>,IUserExtends<TKey>, new()
    where TUserLogin: IdentityUserLogin<TKey>
    where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Shared context, so work done through it can join the transactions passed to the methods
        /// below.
        /// </summary>
        public DbContext DbContext { get; }

        #region Extended Method
        /// <summary>
        /// <para>
        /// 通过用户登录提供者和登陆提供者给的key 查找对应的用户
        /// </para>
        /// <para>appid 指代app的登录提供者(a:wechat;b:alafunc;c:zwx;d:sys)</para>
        /// </summary>
        /// <param name="key"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TUser?> GetUserByUserLogin(string key, string provider, CancellationToken cancellationToken = default);
        /// <summary>
        /// <para>
        /// 通过登陆提供者和登陆提供者给的替代key 来查找对应的用户
        /// </para>
        /// <para>appid 指代app的登录提供者(a:wechat;b:alafunc;c:zwx;d:sys)</para>
        /// </summary>
        /// <param name="alterKey"></param>
        /// <param name="provider"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TUser?> GetUserByProviderAlterKey(string alterKey, string provider, CancellationToken cancellationToken = default);

        /// <summary>
        /// Looks up a user by a WeChat union id; returns null when no user matches.
        /// </summary>
        Task<TUser?> GetUserByWechatUnionId(string unionId, CancellationToken cancellationToken = default);


        /// <summary>
        /// 获取用户的角色id列表
        /// </summary>
        /// <param name="user"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IList<TKey>> GetRoleIdsAsync(TUser user,CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取登录用户的扩展信息
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userExtendsInfoPropertyName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<TUser?> GetUserWithExtendInfo(TKey userId, string userExtendsInfoPropertyName = "ExtendInformations", CancellationToken cancellationToken = default);

        /// <summary>
        /// 根据用户Id获取用户的扩展信息
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IList<TUserExtends>> GetExtendInfoByUser(TKey userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// <para>根据类型获取用户扩展信息方法</para>
        /// <para>当类型为手机号、邮箱地址、wechat unionid 时，直接查询对应的扩展信息；应用自定义标签返回Type为TUserProvider生成的字符串(例如wechat#{appid})的扩展信息数组</para>
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="type"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IList<OrganIdentityUserExtendInfo>> GetSpecificExtendInfoByUser(long userId, string type, CancellationToken cancellationToken = default);

        /// <summary>
        /// 删除用户扩展信息（批量）
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="ids"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<int> RemoveUserExtendInfo(long userId, IEnumerable<long> ids, CancellationToken cancellationToken = default);
        /// <summary>
        /// 新增或跟新用户扩展信息
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="data"></param>
        /// <param name="useValueSpliter"></param>
        /// <param name="valueSpliter"></param>
        /// <param name="matchExtTypeOnlyOnMerge"></param>
        /// <param name="matchExtValueForSecondMatch"></param>
        /// <param name="forceInsert"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<int> AddOrUpdateExtendInfo(TKey userId, Dictionary<string, string> data, bool useValueSpliter = true, string valueSpliter = "|", bool matchExtTypeOnlyOnMerge=true, bool matchExtValueForSecondMatch = false, bool forceInsert = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// 新增或跟新用户扩展信息
        /// </summary>
        /// <param name="data"></param>
        /// <param name="matchExtTypeOnlyOnMerge"></param>
        /// <param name="matchExtValueForSecondMatch"></param>
        /// <param name="forceInsert"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<int> AddOrUpdateExtendInfo(
            IEnumerable<TUserExtends> data, bool matchExtTypeOnlyOnMerge = true,
            bool matchExtValueForSecondMatch = false, bool forceInsert = false, CancellationToken cancellationToken = default
        );

        /// <summary>
        /// 新增用户的登录提供者和provider type相同的替代key来登录的key
        /// </summary>
        /// <param name="user"></param>
        /// <param name="login"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task AddAppUserLogin(TUser user, TUserLogin login, CancellationToken cancellationToken = default);
        /// <summary>
        /// 关联UserOrgan(一个用户可以关联多个工作单位，但是在同一个工作单位下的角色仅一个)
        /// </summary>
        /// <param name="userOrgan"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<long> AddUserOrgan(UserOrgan userOrgan, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null);
        /// <summary>
        /// 解除关联
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="organId"></param>
        /// <param name="foreceDelete"></param>
        /// <param name="roleId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task RemoveUserOrgan(long userId, int organId,long roleId, bool foreceDelete =false, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null);
        /// <summary>
        /// 解除关联
        /// </summary>
        /// <param name="id"></param>
        /// <param name="foreceDelete"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task RemoveUserOrgan(long id,  bool foreceDelete = false, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null);
        /// <summary>
        /// 获取用户的所属机构
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IList<UserOrgan>> GetOrgansByUser(long userId, bool activeOnly = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// The role id is part of the lookup because a user may belong to many organisations but
        /// holds only one role in each. Entities come back untracked unless tracking is true, so
        /// set it when the result will be changed and saved.
        /// </summary>
        Task<UserOrgan?> GetUserOrganByOrganId(long userId, int organId,long roleId,bool tracking = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns null when the user has no default organisation.
        /// </summary>
        Task<UserOrgan?> GetDefaultOrganByUser(long userId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Pass a transaction to have the default switch commit or roll back together with other
        /// changes on the same context.
        /// </summary>
        Task ChangeDefaultOrgan(int organId, long userId, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null);

        /// <summary>
        /// Keyed by TKey while most organisation methods take a long user id.
        /// </summary>
        Task<bool> IsPhoneNumberConfirmedByUser(TKey userId);
        #endregion

        /// <summary>
        /// Returns the app logins of the user, which may carry provider alternate keys.
        /// </summary>
        Task<IList<TUserLogin>> GetAppLoginAsync(TUser user, CancellationToken cancellationToken = default);
        /// <summary>
        /// 通过特定用户Id将AlterKey修改为数据库内存储的provider匹配的providerAltKey
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="provider"></param>
        /// <param name="alterKey"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="dbTransaction"></param>
        /// <returns></returns>
        Task UpdateProviderAlterKeyByUser(TKey userId, string provider, string alterKey, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = default);
        /// <summary>
        /// 通过特定外部登录将AlterKey修改为数据库内存储的provider匹配的providerAltKey
        /// </summary>
        /// <param name="providerKey"></param>
        /// <param name="provider"></param>
        /// <param name="alterKey"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="dbTransaction"></param>
        /// <returns></returns>
        Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey, CancellationToken cancellationToken = default, IDbContextTransaction? dbTransaction = null);
        /// <summary>
        /// Returns a deferred query, so it can be composed into larger queries without loading the
        /// ids.
        /// </summary>
        IQueryable<long> GetUserIdsQueryByOrgan(int organId);
        /// <summary>
        /// Materialised form of the same ids.
        /// </summary>
        Task<List<long>> GetUserIdsByOrgan(int organId);
        Task<List<OrganIdentityUser>> GetUsersByOrgan(int organId);
        IQueryable<OrganIdentityUser> GetUsersQureryByOrgan(int organId);
        /// <summary>
        /// Organisation id and verbose are both optional; a null predicate is the default.
        /// </summary>
        IQueryable<OrganIdentityUser> GetUserQuery(Expression<Func<OrganIdentityUser, bool>>? predicate = null, int? organId =default, bool verbose =false);
        IQueryable<OrganInfo> GetOrganQueryable(int organId);
    }
}
