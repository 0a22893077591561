/*
 * Extends the Entity Framework Identity user store for organisation users with a
 * phone-confirmation check, merging of per-user extension records, adding and reading user logins,
 * provider alter-key updates and an organisation query. Extension merging turns key/value pairs or
 * ready-made records into extension entities, then either inserts them or upserts them, depending
 * on the matching flags. Both alter-key methods first resolve a user, either by id or by external
 * login, and pass it with an optional transaction to one shared helper. Most public methods check
 * cancellation and disposal before they touch the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using DRALAVAN.Lib.Core;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;
using DRALAVAN.Lib.Entity;
namespace DRALAVAN.Lib.Identity.Organ.Service;

/// <summary>
/// 机构用户存储（继承自框架 UserStore），新增以下功能：<br />
/// 1、合并用户扩展信息；<br />
/// 2、添加用户机构关系；<br />
/// 3、添加、获取存内用户登录；<br />
/// 4、修改指定用户授权属性值（根据用户或根据外部登录）；<br />
/// 5、获取指定机构查询对象。
/// </summary>
public partial class OrganUserStore
    : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganUserToken, OrganRoleClaim>,
    IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo,OrganUserLogin, long>
{
    #region IsPhoneNumberConfirmedByUser(指定用户是否被验证号码)
    /// <summary>
    /// 查询电话是否被验证方法过程
    /// </summary>
    /// <remarks>
    /// 判断该用户是否对应已验证过的电话
    /// 建议请使用此方法判断此用户是否已验证了手机号
    /// </remarks>
    /// <param name="userId"></param>
    /// <returns>是否被验证过</returns>
    public async Task<bool> IsPhoneNumberConfirmedByUser(long userId)
    {
        // The whole test runs as one database query. An unknown id, an empty or null number, or an
        // unconfirmed flag all give false, so a confirmed flag left on a cleared number does not
        // count.
        return await DbContext.Set<OrganIdentityUser>().AnyAsync(s => s.Id.Equals(userId) && !string.IsNullOrEmpty(s.PhoneNumber) && s.PhoneNumberConfirmed == true);
    }
    #endregion

    #region Ext-MergeUserExtends(合并用户扩展信息)
    /// <summary>
    /// 合并用户扩展信息
    /// </summary>
    /// <remarks>
    /// 会根据同类型记录同值做合并<br />
    /// 不是同类型，同一个用户，同一种类型可以拥有多个，同一值
    /// </remarks>
    /// <param name="data">要操作的合并数据结构集合</param>
    /// <param name="useValueSpliter">使用合并值分割符标记</param>
    /// <param name="valueSpliter">合并值分割符标记使用 （可自定义使用字符，但是会和组合方式存在使用关系）</param>
    /// <param name="userId">类型为：OrganIdentityUserExtendInfo.UserId</param>
    /// <param name="cancellationToken">异步处理取消操作通知令牌</param>
    /// <param name="forceInsert">强制新增方式过程（忽略一切检索，强制为插入数据操作）</param>
    /// <param name="matchExtTypeOnlyOnMerge">仅通过 扩展类型 匹配合并方法</param>
    /// <param name="matchExtValueForSecondMatch">通过第二个匹配条件 扩展值 匹配合并方法</param>
    /// <returns>操作条数</returns>
    public async Task<int> MergeUserExtends(Dictionary<string, string> data, long userId, bool useValueSpliter, string valueSpliter, CancellationToken cancellationToken, bool forceInsert,bool matchExtTypeOnlyOnMerge,bool matchExtValueForSecondMatch)
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        // 检查当前对象是否已被释放
        ThrowIfDisposed();

        // Select is deferred, so the records are only built when the upsert or insert helper
        // enumerates them. Each dictionary key becomes ExtType, and the same userId is stamped on
        // every record.
        IEnumerable<OrganIdentityUserExtendInfo> extendInfos = data.Select(s =>
        {
            // With useValueSpliter set, a null value makes the Split call below throw a
            // NullReferenceException. Without the spliter, a null value passes through unchanged.
            string value = s.Value;
            string extValue = value;
            string extValueAppend = "";
            if (useValueSpliter)
            {
                // With spliter "|", the value "13800|home" gives ExtValue "13800" and
                // ExtValueAppend "home". In "a|b|c", the "c" is dropped.
                string[] parts = value.Split(valueSpliter);
                // A value without the spliter yields one part, so the whole value is kept and the
                // append part stays empty.
                if (parts.Length > 1)
                {
                    extValue = parts[0];
                    extValueAppend = parts[1];
                }
            }
            return new OrganIdentityUserExtendInfo()
            {
                ExtType = s.Key,
                ExtValue = extValue,
                ExtValueAppend = extValueAppend,
                UserId = userId
            };
        });
        // forceInsert skips every lookup, so the matching flags only matter on the upsert path.
        if (!forceInsert)
            return await UpsertUserExtends(extendInfos, matchExtTypeOnlyOnMerge, matchExtValueForSecondMatch, cancellationToken);
        else
            return await InsertUserExtends(extendInfos, cancellationToken);
    }
    /// <summary>
    /// 合并用户扩展信息
    /// </summary>
    /// <param name="data">要操作的合并数据结构集合</param>
    /// <param name="cancellationToken">异步处理取消操作通知令牌</param>
    /// <param name="forceInsert">强制新增方式过程（忽略一切检索，强制为插入数据操作）</param>
    /// <param name="matchExtTypeOnlyOnMerge">仅通过 扩展类型 匹配合并方法</param>
    /// <param name="matchExtValueForSecondMatch">通过第二个匹配条件 扩展值 匹配合并方法</param>
    /// <returns>操作条数</returns>
    public async Task<int> MergeUserExtends(IEnumerable<OrganIdentityUserExtendInfo> data, CancellationToken cancellationToken, bool forceInsert,bool matchExtTypeOnlyOnMerge,bool matchExtValueForSecondMatch)
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        // 检查当前对象是否已被释放
        ThrowIfDisposed();

        // This overload takes already-built records, so no value splitting happens and the
        // caller's UserId values are used as given.
        int result= 0;
        if (!forceInsert)
            result= await UpsertUserExtends(data, matchExtTypeOnlyOnMerge, matchExtValueForSecondMatch, cancellationToken);
        else
            result= await InsertUserExtends(data, cancellationToken);

        return result;
    }
    #endregion

    #region External Login(外部登录)

    #region AddAppUserLogin(添加存内用户登录方法过程)
    /// <summary>
    /// 添加存内用户登录方法过程
    /// </summary>
    /// <param name="user">目标用户</param>
    /// <param name="login">登录信息</param>
    /// <param name="cancellationToken">异步处理取消操作通知令牌</param>
    public Task AddAppUserLogin(OrganIdentityUser user, OrganUserLogin login, CancellationToken cancellationToken = default(CancellationToken))
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        // 检查当前对象是否已被释放
        ThrowIfDisposed();
        // Both arguments are checked only after the cancellation and disposal checks, so a
        // cancelled token wins over a null argument.
        if (user == null)
        {
            throw new ArgumentNullException("user");
        }
        if (login == null)
        {
            throw new ArgumentNullException("login");
        }
        // The login is added to UserLogins as given. Its UserId is not set from user here, and no
        // save is called in this method.
        UserLogins.Add(login);
        // The work is synchronous, so an already completed task is returned.
        return Task.FromResult(false);
    }
    #endregion
    #region GetAppLoginAsync(获取存内用户登录Task异步方法)
    /// <summary>
    /// 获取存内用户登录Task异步方法
    /// </summary>
    /// <param name="user">目标用户</param>
    /// <param name="cancellationToken">异步操作任务通知令牌</param>
    /// <returns>用户外部登录列表</returns>
    public async Task<IList<OrganUserLogin>> GetAppLoginAsync(OrganIdentityUser user, CancellationToken cancellationToken = default(CancellationToken))
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        if (user == null)
        {
            throw new ArgumentNullException("user");
        }
        var userId = user.Id;
        // AsNoTracking means that editing the returned logins will not be picked up by a later
        // save on this context. An empty list means the user has no logins.
        return await UserLogins.Where(l => l.UserId.Equals(userId)).AsNoTracking().ToListAsync(cancellationToken);
    }
    #endregion
    #endregion

    #region UpdateProviderAlterKeyByUser(修改指定用户授权属性值的Task异步方法)
    /// <summary>
    /// 修改指定用户授权属性值的Task异步方法
    /// </summary>
    /// <param name="userId">目标用户Id</param>
    /// <param name="provider">关键字</param>
    /// <param name="alterKey">修改后的值</param>
    /// <param name="cancellationToken">异步操作任务通知令牌</param>
    /// <param name="dbTransaction">真实数据库操作对象</param>
    public async Task UpdateProviderAlterKeyByUser(long userId, string provider, string alterKey, CancellationToken cancellationToken = default(CancellationToken), Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? dbTransaction = null)
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        // When no user has this id, user is null and is still passed on to the helper unchanged.
        OrganIdentityUser? user = await Users.FirstOrDefaultAsync(u => u.Id.Equals(userId));
        // The optional dbTransaction is passed through so the caller can include this update in a
        // wider transaction.
        await NewChildAndPatchParentWechatAsync(user, provider, alterKey, dbTransaction, cancellationToken);
    }
    #endregion
    #region UpdateProviderAlterKeyByExternalLogin(根据指定登录名过程修改用户授权属性值方法过程)
    /// <summary>
    /// 根据指定登录名过程修改用户授权属性值的Task异步方法
    /// </summary>
    public async Task UpdateProviderAlterKeyByExternalLogin(string providerKey, string provider, string alterKey, CancellationToken cancellationToken = default(CancellationToken), Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? dbTransaction = null)
    {
        // 检查是否已请求取消操作，若是则抛出异常
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();

        // The user is found through its provider and provider key, and the same provider value
        // then goes to the helper with the new alter key.
        OrganIdentityUser user = await GetUserByUserLogin(providerKey, provider, cancellationToken);
        await NewChildAndPatchParentWechatAsync(user, provider, alterKey, dbTransaction, cancellationToken);
    }
    #endregion
    #region GetOrganQueryable(获取指定机构查询对象)
    /// <summary>
    /// Returns an untracked, not yet executed query filtered by organisation id. The caller can
    /// compose further filters, and the database is hit only on enumeration.
    /// </summary>
    public IQueryable<OrganInfo> GetOrganQueryable(int organId)
    {
        return Context.Organs.Where(x=>x.Id==organId).AsNoTracking();
    }
    #endregion
}
