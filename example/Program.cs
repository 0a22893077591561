// One pass through the library as a host application uses it, against the MariaDB that .ci/run
// sets up (appsettings.json names the connection): it prints each result and exits.
using DRALAVAN.Lib.Data.Consts;
using DRALAVAN.Lib.Data.Extension;
using DRALAVAN.Lib.Identity.Organ;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using DRALAVAN.Lib.Identity.Organ.Service.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MySqlConnector;

// Builds the web host, puts both the organ context and the identity context on MariaDB, then uses
// two scopes in turn. The first scope drops and rebuilds the database and its schema. The second
// walks the library through a user, an organisation, the link between them, a class with two
// children, the user's claims and two password checks. The second scope relies on the tables the
// first one made, so the order of the two blocks matters.
var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("IdentityConnection");
// The database name is cleared so the version can be read from the server alone. The database
// itself is dropped and made again below, so it may not exist when the host starts.
var serverVersion = ServerVersion.AutoDetect(new MySqlConnectionStringBuilder(connectionString) { Database = "" }.ConnectionString);

// The organ context registered first is the one AddOrganManager keeps.
builder.Services.AddDbContext<OrganDbContext>(o => o.UseMySql(builder.Configuration.GetConnectionString("OrganConnection"), serverVersion));
builder.Services.AddAppIdentity(builder.Configuration, builder.Environment);
builder.Services.AddOrganManager(builder.Configuration, builder.Environment);
builder.Services.AddClaimsManager();
// AddAppIdentity registers the identity context on SQL Server with the audit interceptor: the same here on MariaDB.
builder.Services.RemoveAll(typeof(IDbContextOptionsConfiguration<OrganUserIdentityDbContext>));
// The removal above comes first because every options configuration registered for a context is
// applied in turn. Without it the SQL Server setup would still run before this one.
builder.Services.ConfigureDbContext<OrganUserIdentityDbContext>(
    o => o.UseMySql(connectionString, serverVersion).AddInterceptors(new AuditSaveChangesInterceptor()), ServiceLifetime.Singleton);
var app = builder.Build();

// EnsureCreatedAsync on the identity context makes the database and the identity tables. The organ
// context then needs CreateTablesAsync, because EnsureCreated skips a database that already has
// tables.
using (var scope = app.Services.CreateScope())
{
    var identity = scope.ServiceProvider.GetRequiredService<OrganUserIdentityDbContext>();
    await identity.Database.EnsureDeletedAsync();
    await identity.Database.EnsureCreatedAsync();
    await scope.ServiceProvider.GetRequiredService<OrganDbContext>().GetService<IRelationalDatabaseCreator>().CreateTablesAsync();
    // The schema file is read from the build output and run only after both contexts' tables
    // exist.
    await identity.Database.ExecuteSqlRawAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "OrganSchema.sql")));
    Console.WriteLine("Tables and schema made.");
}

// A fresh scope, so the contexts used here track nothing left over from the schema step.
using (var scope = app.Services.CreateScope())
{
    var services = scope.ServiceProvider;
    var users = services.GetRequiredService<OrganUserManager>();
    var organs = services.GetRequiredService<IOrganManager>();

    var user = new OrganIdentityUser { UserName = "demo", FullName = "Demo Teacher", Status = UserStatus.Actived, OrganTenantId = "demo" };
    // CreateAsync stores the user with the hashed password and fills in user.Id, which the
    // printout and the link below use.
    var created = await users.CreateAsync(user, "demo-password");
    Console.WriteLine($"User {user.UserName} created: {created.Succeeded}, id {user.Id}");

    var organ = new OrganInfo { Name = "Sunshine Kindergarten", UserName = "sunshine", Status = 1 };
    // The organisation is saved through the manager's context so the database assigns organ.Id
    // before the link is made. Status 1 makes it a live organisation.
    organs.Context.Organs.Add(organ);
    await organs.Context.SaveChangesAsync();
    Console.WriteLine($"Organisation {organ.Name}: id {organ.Id}");

    // IsDefault is set so that GetDefaultOrganByUser on the next line finds this link.
    await users.AddUserOrgan(new UserOrgan { UserId = user.Id, OrganId = organ.Id, RoleId = 1, RoleName = "teacher", DisplayName = organ.Name, IsDefault = true });
    Console.WriteLine($"Default organisation of {user.UserName}: {(await users.GetDefaultOrganByUser(user.Id)).DisplayName}");

    await organs.AddOrganClass(new AddClassDto { OrganId = organ.Id, ClassNumber = "一", InitAgeRange = OrganClassLevel.Junior });
    // Single holds because this organisation has only the one class just added.
    var organClass = (await organs.GetPagedClass(organ.Id)).Items.Single();
    Console.WriteLine($"Class added: {organClass.ClassDisplayName} (id {organClass.Id}, ages {organClass.CurrentAgeRangeString})");

    // Two children, born 3 years 4 months and 4 years before today. The listing below shows the
    // ages it derives from these dates.
    await organs.AddChild(
        new AddChildDto { ClassId = organClass.Id, Name = "王小明", NickName = "明明", BirthDate = DateTime.Today.AddYears(-3).AddMonths(-4) },
        new AddChildDto { ClassId = organClass.Id, Name = "李华", BirthDate = DateTime.Today.AddYears(-4) });
    foreach (var child in (await organs.GetPagedChildByClass(organClass.Id, null)).Items)
    {
        Console.WriteLine($"Child {child.Name} in {child.ClassName}, age {child.AgeString}");
    }

    // The registered claims factory builds the principal from the saved user, so the printout
    // shows what the library adds as claims.
    var principal = await services.GetRequiredService<IUserClaimsPrincipalFactory<OrganIdentityUser>>().CreateAsync(user);
    foreach (var claim in principal.Claims)
    {
        Console.WriteLine($"Claim {claim.Type} = {claim.Value}");
    }

    var signIn = services.GetRequiredService<OrganSignInManager>();
    // With lockoutOnFailure true, the wrong password on the next line counts as a failed attempt
    // toward lockout. Both calls pass through OrganSignInManager.CanSignInAsync.
    Console.WriteLine($"Password check: {await signIn.CheckPasswordSignInAsync(user, "demo-password", true)}");
    Console.WriteLine($"Wrong password check: {await signIn.CheckPasswordSignInAsync(user, "wrong-password", true)}");
}
