/*
 * Extends the ASP.NET Core Identity EF Core user store, with long keys and organ-specific entity
 * types, adding ways to find users by external login key, by alternate provider key, or by one
 * fixed login scheme. It also reads, removes and writes per-user extend-info rows. Every query
 * goes through DbSets taken from the same context the base store uses, so reads and pending
 * changes share one change tracker. Most methods first check cancellation and disposal. Writes of
 * extend info go to UpsertUserExtends or InsertUserExtends, chosen by forceInsert.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Service;

public partial class OrganUserStore
    : UserStore<OrganIdentityUser, OrganRole, OrganUserIdentityDbContext, long, OrganUserClaim, OrganUserRole, OrganUserLogin,
        OrganUserToken, OrganRoleClaim
    >, IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long
>
{
    private readonly ILogger<OrganUserStore> _logger;
    public OrganUserStore(
        ILogger<OrganUserStore> logger,
        OrganUserIdentityDbContext context,
        IdentityErrorDescriber? describer = null
    ) : base(context, describer)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each of these properties calls Context.Set on every access, so it always reads from the
    /// store's current context rather than a cached set.
    /// </summary>
    private DbSet<OrganIdentityUser> UsersSet => Context.Set<OrganIdentityUser>();

    private DbSet<OrganRole> Roles => Context.Set<OrganRole>();

    private DbSet<OrganUserClaim> UserClaims => Context.Set<OrganUserClaim>();

    private DbSet<OrganUserRole> UserRoles => Context.Set<OrganUserRole>();

    private DbSet<OrganUserLogin> UserLogins => Context.Set<OrganUserLogin>();

    private DbSet<OrganUserToken> UserTokens => Context.Set<OrganUserToken>();

    private DbSet<UserOrgan> UserOrgans => Context.Set<UserOrgan>();

    /// <summary>
    /// A Detached entity is attached with Update, which marks every property modified. An entity
    /// that is already tracked is left alone, so change tracking writes only its changed columns.
    /// Nothing is saved here.
    /// </summary>
    private void ApplyUpdateIfUntracked<TEntity>(TEntity entity) where TEntity : class
    {
        if (Context.Entry(entity).State == EntityState.Detached)
        {
            // 如果实体未被追踪，则显式更新
            Context.Update(entity);
        }
    }

    /// <summary>
    /// The DbContext  
    /// </summary>
    public virtual DbContext DbContext => Context;

    /// <summary>
    /// The join to Roles drops any user-role row whose role no longer exists. A user with no roles
    /// gets an empty list, not null.
    /// </summary>
    public virtual async Task<IList<long>> GetRoleIdsAsync(OrganIdentityUser user, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var query = from userRole in UserRoles
            join r in Roles on userRole.RoleId equals r.Id
            where userRole.UserId.Equals(user.Id)
            select r.Id;
        return await query.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Both the provider key and the provider name must match. If several logins match, the first
    /// row the database returns wins. If none match, the result is null.
    /// </summary>
    public async Task<OrganIdentityUser?> GetUserByUserLogin(string key, string provider,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var query = from userLogin in UserLogins
            join user in Users on userLogin.UserId equals user.Id
            where userLogin.ProviderKey == key && userLogin.LoginProvider == provider
            select user;
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Same lookup as GetUserByUserLogin, but it matches ProviderAlterKey instead of ProviderKey.
    /// </summary>
    public async Task<OrganIdentityUser?> GetUserByProviderAlterKey(string alterKey, string provider,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var query = from userLogin in UserLogins
            join user in Users on userLogin.UserId equals user.Id
            where userLogin.ProviderAlterKey == alterKey && userLogin.LoginProvider == provider
            select user;
        return await query.FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// A narrower form of GetUserByProviderAlterKey with the provider fixed to the
    /// OrganIdentityDefaults scheme constant.
    /// </summary>
    public async Task<OrganIdentityUser?> GetUserByWechatUnionId(string unionId, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var query = from userLogin in UserLogins
            join user in Users on userLogin.UserId equals user.Id
            where userLogin.ProviderAlterKey == unionId && userLogin.LoginProvider == OrganIdentityDefaults.Organ_Scheme_Wechat_App
            select user;
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// The navigation is named by a string, so EF Core checks it only when the query runs and
    /// rejects a name that is not a navigation. The user returned is tracked.
    /// </summary>
    public async Task<OrganIdentityUser?> GetUserWithExtendInfo(long userId, string userExtendsInfoPropertyName = "ExtendInformations",
        CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        return await UsersSet.Include(userExtendsInfoPropertyName).AsQueryable()
            .FirstOrDefaultAsync(s => s.Id.Equals(userId), cancellationToken);
    }

    /// <summary>
    /// AsNoTracking means changes to these rows are not saved unless they are passed back through a
    /// write method.
    /// </summary>
    public async Task<IList<OrganIdentityUserExtendInfo>> GetExtendInfoByUser(long userId, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        return await (Context.Set<OrganIdentityUserExtendInfo>().AsQueryable().Where(s => s.UserId.Equals(userId))).AsNoTracking().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// ExtType must match type exactly. An unknown type yields an empty list.
    /// </summary>
    public async Task<IList<OrganIdentityUserExtendInfo>> GetSpecificExtendInfoByUser(long userId,  string type, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        return await (Context.Set<OrganIdentityUserExtendInfo>().AsQueryable().Where(s => s.UserId.Equals(userId) && s.ExtType == type)).AsNoTracking().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Example: ids {5, 7, 9} where the user owns 5 and 9. Stubs for 5 and 9 are deleted and the
    /// method returns 2. Id 7 is ignored even if it exists for another user.
    /// </summary>
    public async Task<int> RemoveUserExtendInfo(long userId, IEnumerable<long> ids, CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        var exts = new List<OrganIdentityUserExtendInfo>();
        // Only ids of rows that belong to userId are kept; the others are skipped.
        var owned = await Context.Set<OrganIdentityUserExtendInfo>().Where(s => s.UserId.Equals(userId) && ids.Contains(s.Id)).Select(s => s.Id).ToListAsync(cancellationToken);
        foreach (var id in ids.Where(owned.Contains))
        {
            // Each id becomes a stub holding only its key, so rows are deleted by Id alone without
            // loading them. A duplicate id makes EF Core refuse to track two instances with the
            // same key.
            exts.Add(new OrganIdentityUserExtendInfo() { Id = id });
        }

        // If the list is empty, SaveChangesAsync finds no stub changes and the method returns 0.
        Context.Set<OrganIdentityUserExtendInfo>().RemoveRange(exts);
        await Context.SaveChangesAsync();
        // This is the number of the user's own ids passed in.
        return exts.Count;
    }

    /// <summary>
    /// Each dictionary entry becomes one row for userId. The key becomes ExtType, and the value may
    /// be split into a main value and an appended value.
    /// </summary>
    public async Task<int> AddOrUpdateExtendInfo(long userId, Dictionary<string, string> data,
        bool useValueSpliter = true, string valueSpliter = "|",
        bool matchExtTypeOnlyOnMerge = true, bool matchExtValueForSecondMatch = false, bool forceInsert = false,
        CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // The projection is deferred, so rows are built only when the upsert or insert routine
        // enumerates the sequence.
        var extendInfos = data.Select(s =>
        {
            var value = s.Value;
            var extValue = value;
            var extValueAppend = "";
            if (useValueSpliter)
            {
                // Example with "|": "A|B|C" gives ExtValue "A" and ExtValueAppend "B", and "C" is
                // dropped. "A" gives "A" and "". An empty value gives "" and "".
                var parts = value.Split(valueSpliter);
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
        // The result is the count returned by whichever routine runs.
        var ret = 0;
        if (!forceInsert)
        {
            ret = await UpsertUserExtends(extendInfos, matchExtTypeOnlyOnMerge, matchExtValueForSecondMatch, cancellationToken);
        }
        else
        {
            ret = await InsertUserExtends(extendInfos, cancellationToken);
        }
        return ret;
    }
    
    /// <summary>
    /// Rows are passed on as given, so their UserId, ExtType and values are used unchanged.
    /// </summary>
    public async Task<int> AddOrUpdateExtendInfo(IEnumerable<OrganIdentityUserExtendInfo> data, bool matchExtTypeOnlyOnMerge = true, bool matchExtValueForSecondMatch = false, bool forceInsert = false,  CancellationToken cancellationToken = default(CancellationToken))
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        var ret = 0;
        if (!forceInsert)
        {
            ret =  await UpsertUserExtends(data, matchExtTypeOnlyOnMerge, matchExtValueForSecondMatch, cancellationToken);
        }
        else
        {
            ret =  await InsertUserExtends(data, cancellationToken);
        }
        return ret;
    }
}
