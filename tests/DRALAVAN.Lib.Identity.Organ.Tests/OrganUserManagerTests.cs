/*
 * Exercises OrganUserManager against the fixture's host, with every step going through Call so
 * that each read sees only what earlier calls saved, not entities a shared context still tracks.
 * The tests cover finding users by login key, alternate key and WeChat union id; app logins;
 * extend info, with its pipe-split values and merge modes; phone confirmation; organ memberships,
 * with their single default and their expiry; and paged user queries joined with organs and
 * classes. xUnit builds the fixture once for the whole class, so each test creates users under
 * names of its own and checks only those users.
 */
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using DRALAVAN.Lib.Identity.Organ.Service.Models;
using DRALAVAN.WebApi.Services.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Identity.Organ.Tests;

/// <summary>
/// Passes organ_users to the OrganHost base; xUnit builds this once and hands the same instance to
/// every test in the class.
/// </summary>
public class OrganUserManagerFixture : OrganHost
{
    public OrganUserManagerFixture() : base("organ_users")
    {
    }
}

/// <summary>
/// Users, their extend info, memberships and logins through OrganUserManager, each call in a
/// request scope of its own.
/// </summary>
public class OrganUserManagerTests : IClassFixture<OrganUserManagerFixture>
{
    /// <summary>
    /// Extend-info type that GetUserAppScope reads and that the verbose user query fills with the
    /// class's name; the web host tests use the same type for the class ids claim.
    /// </summary>
    private const string Class = "urn:dralavan:identity:class";
    private readonly OrganUserManagerFixture _host;

    public OrganUserManagerTests(OrganUserManagerFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// Forwards to the host, which resolves the manager for this call only, so a lambda must finish
    /// all its work on m before it returns.
    /// </summary>
    private Task<T> Call<T>(Func<OrganUserManager, Task<T>> call) => _host.Call(call);

    private Task Call(Func<OrganUserManager, Task> call) => _host.Call(call);

    /// <summary>
    /// Creates a user with the password secret1 and fails the test at once if creation is refused.
    /// FullName defaults to the user name unless the ordering tests pass another one. The returned
    /// object carries the Id the store assigned, but it came from a scope that is already gone, so
    /// later calls reload the user by id.
    /// </summary>
    private async Task<OrganIdentityUser> CreateUser(string userName, string fullName = null)
    {
        var user = new OrganIdentityUser { UserName = userName, FullName = fullName ?? userName };
        var result = await Call(m => m.CreateAsync(user, "secret1"));
        Assert.True(result.Succeeded);
        return user;
    }

    /// <summary>
    /// Creates the role through RoleManager in a scope of its own and returns the id the save set
    /// on the entity.
    /// </summary>
    private async Task<long> CreateRole(string name)
    {
        using var scope = _host.Scope();
        var role = new OrganRole { Name = name };
        await scope.ServiceProvider.GetRequiredService<RoleManager<OrganRole>>().CreateAsync(role);
        return role.Id;
    }

    /// <summary>
    /// Every membership built here is marked default and carries the role name teacher, whatever
    /// role id it is given; the role-change test shows the stored name can later differ.
    /// </summary>
    private static UserOrgan Membership(long userId, int organId, long roleId, string name)
        => new() { UserId = userId, OrganId = organId, RoleId = roleId, RoleName = "teacher", DisplayName = name, IsDefault = true };

    /// <summary>
    /// Builds one row for the overloads that take whole entries, which skip the pipe split the
    /// dictionary overloads do.
    /// </summary>
    private static OrganIdentityUserExtendInfo Entry(long userId, string type, string value, string append)
        => new() { UserId = userId, ExtType = type, ExtValue = value, ExtValueAppend = append };

    /// <summary>
    /// Reads a user's extend info as sorted (type, value, append) tuples, so the assertions do not
    /// depend on the order the rows come back in.
    /// </summary>
    private async Task<List<(string, string, string)>> Rows(long userId)
        => (await Call(m => m.GetExtendInfo(userId))).Select(x => (x.ExtType, x.ExtValue, x.ExtValueAppend)).OrderBy(x => x).ToList();

    [Fact]
    public async Task Users_are_found_by_login_key_alternate_key_and_union_id()
    {
        var user = await CreateUser("finder");
        // The login is added to the user as found in the same scope, the way AppLoginCalls does
        // it.
        var result = await Call(async m => await m.AddAppUserLoginAsync(await m.FindByIdAsync(user.Id.ToString()),
            new OrganUserLogin { UserId = user.Id, LoginProvider = OrganIdentityDefaults.Organ_Scheme_Wechat_App, ProviderKey = "openid-1" }));
        Assert.True(result.Succeeded);
        // Sets the alternate key on the user's WeChat app login; the assertions below show that it
        // also becomes the user's WechatUnionId.
        await Call(m => m.UpdateProviderAlterKeyByUser(user.Id, OrganIdentityDefaults.Organ_Scheme_Wechat_App, "union-1"));
        // A key longer than its column fails the save: the caller sees it, and the old key stays.
        await Assert.ThrowsAsync<DbUpdateException>(() => Call(m => m.UpdateProviderAlterKeyByUser(user.Id, OrganIdentityDefaults.Organ_Scheme_Wechat_App, new string('k', 451))));

        Assert.Equal(user.Id, (await Call(m => m.GetUserByUserLogin("openid-1", OrganIdentityDefaults.Organ_Scheme_Wechat_App))).Id);
        Assert.Equal(user.Id, (await Call(m => m.GetUserByProviderAlterKey("union-1", OrganIdentityDefaults.Organ_Scheme_Wechat_App))).Id);
        Assert.Equal(("union-1", user.Id), await Call(async m =>
        {
            var found = await m.GetUserByWechatUnionId("union-1");
            return (found.WechatUnionId, found.Id);
        }));
        // A key that was never set finds no one, and the lookup returns null rather than throwing.
        Assert.Null(await Call(m => m.GetUserByProviderAlterKey("union-2", OrganIdentityDefaults.Organ_Scheme_Wechat_App)));
        // The right login key under another provider does not match either.
        Assert.Null(await Call(m => m.GetUserByUserLogin("openid-1", "other")));
    }

    [Fact]
    public async Task App_logins_are_added_listed_refused_twice_and_keyed_by_external_login()
    {
        var user = await CreateUser("logins");
        var other = await CreateUser("logins-other");
        OrganUserLogin Login(long userId, string key) => new() { UserId = userId, LoginProvider = "wx-mp", ProviderKey = key };
        await Call(async m => await m.AddAppLogin(user.Id, Login(user.Id, "mp-1")));
        await Call(async m => await m.AddAppLogin(user.Id, Login(user.Id, "mp-2")));
        // The same provider and key on another user is refused with LoginAlreadyAssociated: a
        // login key belongs to one user, whatever UserId the login object names.
        var refused = await Call(async m => await m.AddAppLogin(other.Id, Login(other.Id, "mp-1")));
        Assert.Equal(nameof(IdentityErrorDescriber.LoginAlreadyAssociated), refused.Errors.Single().Code);

        // Only mp-2 is named, yet both of the user's wx-mp logins end up with union-9, and the
        // user's WechatUnionId follows, as the next assertions show.
        await Call(m => m.UpdateProviderAlterKeyByExternalLogin("mp-2", "wx-mp", "union-9"));
        var logins = await Call(async m => await m.GetAppLoginsAsync(await m.FindByIdAsync(user.Id.ToString())));
        Assert.Equal(new[] { ("mp-1", "union-9"), ("mp-2", "union-9") }, logins.Select(x => (x.ProviderKey, x.ProviderAlterKey)).OrderBy(x => x));
        // The refused add stored nothing for the other user.
        Assert.Empty(await Call(async m => await m.GetAppLoginsAsync(await m.FindByIdAsync(other.Id.ToString()))));
        Assert.Equal("union-9", (await Call(m => m.FindByIdAsync(user.Id.ToString()))).WechatUnionId);
    }

    [Fact]
    public async Task Extend_info_is_read_whole_by_type_and_with_the_user()
    {
        var user = await CreateUser("extends");
        // The dictionary overload splits each value at the pipe: scope gives (api.read, granted),
        // a|b|c keeps only a and b, and 7, which has no pipe, gets an empty append.
        await Call(m => m.AddOrUpdateExtendInfo(user.Id, new Dictionary<string, string>
        {
            ["scope"] = "api.read|granted",
            [Class] = "7",
            ["nick"] = "a|b|c",
        }));

        Assert.Equal(new[] { ("nick", "a", "b"), ("scope", "api.read", "granted"), (Class, "7", "") }, await Rows(user.Id));
        Assert.Equal("api.read", (await Call(m => m.GetSpecificExtendInfo(user.Id, "scope"))).Single().ExtValue);
        // GetUserAppScope returns the rows of the Class type, here the single 7.
        Assert.Equal("7", (await Call(m => m.GetUserAppScope(user.Id))).Single().ExtValue);
        // The user comes back with all three rows attached.
        Assert.Equal(3, (await Call(m => m.GetUserWithExtendInfo(user.Id))).ExtendInformations.Count);

        // Keeps the ids of the nick and Class rows, leaving scope in place.
        var ids = (await Call(m => m.GetExtendInfo(user.Id))).Where(x => x.ExtType != "scope").Select(x => x.Id).ToList();
        // Another user's id removes none of them.
        var other = await CreateUser("extends-other");
        Assert.Equal(0, await Call(m => m.RemoveUserExtendInfo(other.Id, ids)));
        // Removal only touches rows of the given user and returns the number removed, here 2.
        Assert.Equal(2, await Call(m => m.RemoveUserExtendInfo(user.Id, ids)));
        Assert.Equal("scope", (await Call(m => m.GetExtendInfo(user.Id))).Single().ExtType);
    }

    [Fact]
    public void Both_user_contexts_map_extend_info_to_one_table()
    {
        using var scope = _host.Scope();
        var identity = scope.ServiceProvider.GetRequiredService<OrganUserIdentityDbContext>();
        // The older context only needs options to build its model, so the SQL Server string is
        // never connected to; both models must give the extend-info entity the same table name.
        using var older = new OrganUserDbContext(new DbContextOptionsBuilder<OrganUserDbContext>().UseSqlServer("Server=.").Options);
        Assert.Equal(identity.Model.FindEntityType(typeof(OrganIdentityUserExtendInfo)).GetTableName(),
            older.Model.FindEntityType(typeof(OrganIdentityUserExtendInfo)).GetTableName());
    }

    [Fact]
    public async Task Extend_info_merges_on_type_on_type_and_value_on_type_and_append_or_inserts_all()
    {
        var onType = await CreateUser("merge-type");
        // Without forceInsert the dictionary overload matches on type alone, so the second call
        // overwrites the single t row with v2 and a2.
        await Call(m => m.AddOrUpdateExtendInfo(onType.Id, new Dictionary<string, string> { ["t"] = "v1|a1" }));
        await Call(m => m.AddOrUpdateExtendInfo(onType.Id, new Dictionary<string, string> { ["t"] = "v2|a2" }));
        Assert.Equal(new[] { ("t", "v2", "a2") }, await Rows(onType.Id));

        var onValue = await CreateUser("merge-value");
        // With the entry overload, false as the first flag leaves merging on, and true as the
        // second matches on type and value: (t, v1) is updated to append a2, and (t, v2) is
        // inserted.
        await Call(m => m.AddOrUpdateExtendInfo(new[] { Entry(onValue.Id, "t", "v1", "a1") }, false, true));
        await Call(m => m.AddOrUpdateExtendInfo(new[] { Entry(onValue.Id, "t", "v1", "a2"), Entry(onValue.Id, "t", "v2", "a3") }, false, true));
        Assert.Equal(new[] { ("t", "v1", "a2"), ("t", "v2", "a3") }, await Rows(onValue.Id));

        var onAppend = await CreateUser("merge-append");
        // With the second flag false, rows match on type and append instead: the a1 row takes the
        // value v2, and the a2 entry finds no row and is inserted.
        await Call(m => m.AddOrUpdateExtendInfo(new[] { Entry(onAppend.Id, "t", "v1", "a1") }, false, false));
        await Call(m => m.AddOrUpdateExtendInfo(new[] { Entry(onAppend.Id, "t", "v2", "a1"), Entry(onAppend.Id, "t", "v3", "a2") }, false, false));
        Assert.Equal(new[] { ("t", "v2", "a1"), ("t", "v3", "a2") }, await Rows(onAppend.Id));

        var insertAll = await CreateUser("merge-none");
        // forceInsert skips matching, so the identical pair is stored twice.
        await Call(m => m.AddOrUpdateExtendInfo(insertAll.Id, new Dictionary<string, string> { ["t"] = "v1|a1" }, forceInsert: true));
        await Call(m => m.AddOrUpdateExtendInfo(insertAll.Id, new Dictionary<string, string> { ["t"] = "v1|a1" }, forceInsert: true));
        Assert.Equal(2, (await Rows(insertAll.Id)).Count);
    }

    [Fact]
    public void Extend_info_json_helpers_read_json_or_give_default()
    {
        // ExtValueFromJson parses ExtValue into the given type; a null append, or a value that is
        // not JSON, gives null instead of throwing.
        var entry = Entry(1, "t", "{\"Year\":3,\"Month\":2}", null);
        Assert.Equal(new HumanReadableAge { Year = 3, Month = 2 }, entry.ExtValueFromJson<HumanReadableAge>());
        Assert.Null(entry.ExtValueAppendFromJson<HumanReadableAge>());
        entry.ExtValue = "not json";
        Assert.Null(entry.ExtValueFromJson<HumanReadableAge>());
    }

    [Fact]
    public async Task Phone_number_counts_as_confirmed_only_with_a_number_and_the_flag()
    {
        var user = await CreateUser("phone");
        // A new user has no number, so the answer is false whatever the flag says.
        Assert.False(await Call(m => m.IsPhoneNumberConfirmedAsync(user.Id)));
        await Call(async m =>
        {
            var stored = await m.FindByIdAsync(user.Id.ToString());
            // ASP.NET Core Identity's SetPhoneNumberAsync clears PhoneNumberConfirmed, so the flag
            // is set afterwards and saved with UpdateAsync; in the reverse order it would end up
            // false.
            await m.SetPhoneNumberAsync(stored, "13800000000");
            stored.PhoneNumberConfirmed = true;
            await m.UpdateAsync(stored);
        });
        Assert.True(await Call(m => m.IsPhoneNumberConfirmedAsync(user.Id)));
    }

    [Fact]
    public async Task Memberships_are_added_listed_defaulted_and_removed()
    {
        var user = await CreateUser("member");
        var role = await CreateRole("teacher-m");
        // Two adds in one scope: each returns the row's id, and the second clears the first's default.
        var (one, two) = await Call(async m => (await m.AddUserOrgan(Membership(user.Id, 1, role, "One")),
            await m.AddUserOrgan(Membership(user.Id, 2, role, "Two"))));
        // Ordered by organ id, the first membership has lost its default to the second.
        Assert.Equal(new[] { (one, false), (two, true) },
            (await Call(m => m.GetOrgansByUser(user.Id))).OrderBy(x => x.OrganId).Select(x => (x.Id, x.IsDefault)));
        await Call(m => m.AddUserOrgan(Membership(user.Id, 3, role, "Three")));

        // Adding clears the previous default.
        Assert.Equal(3, (await Call(m => m.GetDefaultOrganByUser(user.Id))).OrganId);
        Assert.Equal(new[] { 1, 2, 3 }, (await Call(m => m.GetOrgansByUser(user.Id))).Select(x => x.OrganId).Order());
        // Moves the default back to organ 1 for this user, and afterwards exactly one live
        // membership is default.
        Assert.Equal(1, await Call(m => m.ChangeDefaultOrgan(1, user.Id)));
        Assert.Equal(new[] { 1 }, (await Call(m => m.GetOrgansByUser(user.Id))).Where(x => x.IsDefault).Select(x => x.OrganId));

        // Removing the default expires it and hands the default to the newest live membership.
        await Call(m => m.RemoveUserOrgan(user.Id, 1, role));
        Assert.Equal(3, (await Call(m => m.GetDefaultOrganByUser(user.Id))).OrganId);
        // The removed membership is gone from the default listing, which is live only, while
        // passing false includes expired rows, so all three come back.
        Assert.Equal(new[] { 2, 3 }, (await Call(m => m.GetOrgansByUser(user.Id))).Select(x => x.OrganId).Order());
        var all = await Call(m => m.GetOrgansByUser(user.Id, false));
        Assert.Equal(3, all.Count);

        var three = all.Single(x => x.OrganId == 3).Id;
        // Removing by membership id with foreceDelete deletes the row outright: organ 3 vanishes
        // even from the listing that includes expired rows, and the default passes to organ 2, the
        // only live one left.
        await Call(m => m.RemoveUserOrgan(three, foreceDelete: true));
        Assert.Equal(2, (await Call(m => m.GetDefaultOrganByUser(user.Id))).OrganId);
        Assert.Equal(new[] { 1, 2 }, (await Call(m => m.GetOrgansByUser(user.Id, false))).Select(x => x.OrganId).Order());
    }

    [Fact]
    public async Task A_role_change_expires_the_old_membership_and_adds_a_default_one()
    {
        var user = await CreateUser("editor");
        var teacher = await CreateRole("teacher-e");
        var head = await CreateRole("head-e");
        await Call(m => m.AddUserOrgan(Membership(user.Id, 5, teacher, "Five")));
        await Call(m => m.AddUserOrgan(Membership(user.Id, 6, teacher, "Six")));

        // The arguments are user, organ, new role and old role: the organ 6 membership with the
        // old role is expired, and a new default one with the new role is added.
        await Call(m => m.EditUserOrganRole(user.Id, 6, head, teacher));

        var live = await Call(m => m.GetOrgansByUser(user.Id));
        // Ordered by creation time the new membership comes last, and organ 5 stays but is no
        // longer default.
        Assert.Equal(new[] { (5, teacher, false), (6, head, true) }, live.OrderBy(x => x.CreateUtcTime).Select(x => (x.OrganId, x.RoleId, x.IsDefault)));
        // The new row takes its role name from the role itself, not the teacher name that
        // Membership stored, and keeps the display name Six.
        Assert.Equal(("head-e", "Six"), (live.Single(x => x.IsDefault).RoleName, live.Single(x => x.IsDefault).DisplayName));
        // Three in all: the two live memberships plus the expired teacher one.
        Assert.Equal(3, (await Call(m => m.GetOrgansByUser(user.Id, false))).Count);
        // The new membership is live, so it can be removed by user, organ and role.
        await Call(m => m.RemoveUserOrgan(user.Id, 6, head));
        Assert.Equal(5, (await Call(m => m.GetDefaultOrganByUser(user.Id))).OrganId);
    }

    [Fact]
    public async Task Memberships_refuse_unknown_users_roles_and_memberships()
    {
        var user = await CreateUser("refused");
        var role = await CreateRole("teacher-r");
        // User -5 does not exist, so both the add and the remove throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Call(m => m.AddUserOrgan(Membership(-5, 1, role, "x"))));
        await Assert.ThrowsAsync<ArgumentException>(() => Call(m => m.RemoveUserOrgan(-5, 1, role)));
        // The user has no membership in organ 1 yet, so there is nothing to edit.
        await Assert.ThrowsAsync<ArgumentException>(() => Call(m => m.EditUserOrganRole(user.Id, 1, role, role)));
        await Call(m => m.AddUserOrgan(Membership(user.Id, 1, role, "One")));
        // The membership now exists, but role -1 is unknown, and that is refused the same way.
        await Assert.ThrowsAsync<ArgumentException>(() => Call(m => m.EditUserOrganRole(user.Id, 1, -1, role)));
        // A display name longer than its column fails the save, and the caller sees it.
        await Assert.ThrowsAsync<DbUpdateException>(() => Call(m => m.AddUserOrgan(Membership(user.Id, 2, role, new string('x', 129)))));
    }

    [Fact]
    public async Task Users_of_an_organisation_by_ids_paged_verbose_and_ordered()
    {
        long classId;
        int organId;
        // Sets up a class and an organ through IOrganManager in one scope; the class is added
        // under organ 70, while the organ's id is whatever the save assigns.
        using (var scope = _host.Scope())
        {
            var organs = scope.ServiceProvider.GetRequiredService<IOrganManager>();
            await organs.AddOrganClass(new AddClassDto { OrganId = 70, ClassNumber = "九", InitAgeRange = OrganClassLevel.Junior });
            classId = (await organs.GetPagedClass(70)).Items.Single().Id;
            var organ = new OrganInfo { Name = "Seventy", UserName = "seventy", Status = 1 };
            organs.Context.Organs.Add(organ);
            await organs.Context.SaveChangesAsync();
            organId = organ.Id;
        }
        var role = await CreateRole("teacher-u");
        var zed = await CreateUser("u-zed", "Zed");
        var amy = await CreateUser("u-amy", "Amy");
        var outside = await CreateUser("u-out", "Out");
        await Call(m => m.AddUserOrgan(Membership(zed.Id, organId, role, "Seventy")));
        await Call(m => m.AddUserOrgan(Membership(amy.Id, organId, role, "Seventy")));
        // Only Amy gets a class entry, and its stored append is empty.
        await Call(m => m.AddOrUpdateExtendInfo(amy.Id, new Dictionary<string, string> { [Class] = classId.ToString() }));

        Assert.Equal(new[] { amy.Id, zed.Id }.Order(), (await Call(m => m.GetUserIdsByOrgan(organId))).Order());
        using (var scope = _host.Scope())
        {
            // The store answers the same membership query directly and gives the same two users.
            var store = scope.ServiceProvider.GetRequiredService<IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>>();
            Assert.Equal(new[] { "u-amy", "u-zed" }, (await store.GetUsersByOrgan(organId)).Select(x => x.UserName).Order());
        }
        // Two members in total, with one of them on the page returned.
        var page = await Call(m => m.GetPagedUsersByOrgan(organId, 2, 1));
        Assert.Equal((2, 1), (page.TotalCount, page.Items.Count));
        // The third user is not a member, yet lookup by ids still returns it, and results come
        // back in full-name order, not in the order the ids were passed or the users were created.
        Assert.Equal(new[] { "Amy", "Out", "Zed" }, (await Call(m => m.GetUsersByIds(new[] { zed.Id, amy.Id, outside.Id }))).Select(x => x.FullName));

        // Filtering by organ leaves only the two members, and verbose mode adds each user's extend
        // info and default membership.
        var verbose = await Call(m => m.GetPagedUsers(x => x.UserName.StartsWith("u-"), organId, verbose: true, order: (int)OrganUserQueryOrder.FullNameAsce));
        Assert.Equal(new[] { "Amy", "Zed" }, verbose.Items.Select(x => x.FullName));
        var amyDto = verbose.Items[0];
        // Verbose output fills the class entry's append with the class's name, although the stored
        // row has an empty append.
        Assert.Equal((Class, classId.ToString(), "小九班"), (amyDto.ExtendInformations.Single().ExtType, amyDto.ExtendInformations.Single().ExtValue, amyDto.ExtendInformations.Single().ExtValueAppend));
        // The default membership carries the organ's name, Seventy, from the organ row.
        Assert.Equal(("Seventy", true), (amyDto.DefaultUserOrgan.OrganName, amyDto.DefaultUserOrgan.IsDefault));

        var plain = await Call(m => m.GetPagedUsers(x => x.UserName.StartsWith("u-")));
        // Without verbose the extend info is left null, not an empty list.
        Assert.Null(plain.Items[0].ExtendInformations);
        var ids = new[] { zed.Id, amy.Id, outside.Id }.Order().ToArray();
        // No other test names a user with the u- prefix, so exactly the three users here come
        // back, in id order and then reversed.
        Assert.Equal(ids, (await Call(m => m.GetPagedUsers(x => x.UserName.StartsWith("u-"), order: (int)OrganUserQueryOrder.IdAsce))).Items.Select(x => x.Id));
        Assert.Equal(ids.Reverse(), (await Call(m => m.GetPagedUsers(x => x.UserName.StartsWith("u-"), order: (int)OrganUserQueryOrder.IdDecs))).Items.Select(x => x.Id));
        // With pageSize 2 and user-name order, only the first two names come back.
        Assert.Equal(new[] { "u-amy", "u-out" }, (await Call(m => m.GetPagedUsers(x => x.UserName.StartsWith("u-"), pageSize: 2, order: (int)OrganUserQueryOrder.UserNameAsce))).Items.Select(x => x.UserName));

        // GetPagedOrgans filtered by this id returns the organ inserted above.
        Assert.Equal("seventy", (await Call(m => m.GetPagedOrgans(organId))).Items.Single().UserName);
    }
}

/// <summary>
/// Adds an app login for a user id by first loading the user through the same manager, so the
/// lookup and the add share one scope.
/// </summary>
internal static class AppLoginCalls
{
    /// <summary>
    /// The user as the store tracks it, then AddAppUserLoginAsync.
    /// </summary>
    public static async Task<IdentityResult> AddAppLogin(this OrganUserManager manager, long userId, OrganUserLogin login)
        => await manager.AddAppUserLoginAsync(await manager.FindByIdAsync(userId.ToString()), login);
}
