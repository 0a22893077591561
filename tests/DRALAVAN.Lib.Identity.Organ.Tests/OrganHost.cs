/*
 * An xUnit fixture that InitializeAsync turns into a running in-process web host. It merges fixed
 * settings with the caller's, registers the library on MariaDB, applies the caller's hooks, starts
 * the test server and then rebuilds the database. Tests reach services through Call, which gives
 * every call a scope of its own, or through Client for HTTP. DisposeAsync drops the database and
 * then disposes the host. App, Client and Scope are usable only after InitializeAsync has run.
 */
using DRALAVAN.Lib.Identity.Organ;
using DRALAVAN.Lib.Identity.Organ.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Identity.Organ.Tests;

/// <summary>
/// A web host as an application builds one: AddAppIdentity, AddOrganManager and AddClaimsManager
/// from configuration, with both contexts pointed at a MariaDB database of the test class's own.
/// </summary>
public class OrganHost : IAsyncLifetime
{
    /// <summary>
    /// The MariaDB server that .ci/run starts; ORGAN_TEST_MYSQL points elsewhere.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("ORGAN_TEST_MYSQL")
        ?? "Server=localhost;Port=3306;User ID=organ;Password=organ";

    /// <summary>
    /// The same key is handed to the host as ExtendIdentitySettings:JwtIssuerSigningKey, so a test
    /// can check the tokens the host issues.
    /// </summary>
    public const string SigningKey = "organ-test-signing-key-of-32-bytes!";

    private readonly string _database;
    /// <summary>
    /// Entries here override the fixed settings of InitializeAsync key by key.
    /// </summary>
    private readonly Dictionary<string, string> _settings;
    /// <summary>
    /// Runs after the authentication and authorization middleware and before the host starts, so
    /// endpoints mapped here sit behind both.
    /// </summary>
    private readonly Action<WebApplication> _map;
    /// <summary>
    /// Runs after every library registration, so it can replace any of them.
    /// </summary>
    private readonly Action<IServiceCollection> _configure;

    public OrganHost(string database, Dictionary<string, string> settings = null, Action<WebApplication> map = null,
        Action<IServiceCollection> configure = null)
    {
        _database = database;
        _settings = settings ?? new();
        _map = map;
        _configure = configure;
    }

    public WebApplication App { get; private set; }
    public HttpClient Client { get; private set; }
    /// <summary>
    /// Both connection strings get this value, so the identity and organ contexts share one
    /// database.
    /// </summary>
    public string ConnectionString => $"{Server};Database={_database}";

    public IServiceScope Scope() => App.Services.CreateScope();

    /// <summary>
    /// One call on a service of a request scope of its own, as a web request has it.
    /// </summary>
    public async Task<T> Call<TService, T>(Func<TService, Task<T>> call)
    {
        using var scope = Scope();
        // The awaited call runs inside the using. Returning the task unawaited would dispose the
        // scope, and with it the contexts, before the call finished.
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Reuses the generic overload with a dummy result of 0.
    /// </summary>
    public Task Call<TService>(Func<TService, Task> call) => Call<TService, int>(async service => { await call(service); return 0; });

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:IdentityConnection"] = ConnectionString,
            ["ConnectionStrings:OrganConnection"] = ConnectionString,
            ["WeChat-internal:AppId"] = "wx-test-app",
            ["WeChat-internal:AppSecret"] = "wx-test-secret",
            ["WeChat-internal:CallbackPath"] = "/signin-wechat",
            ["WeChat-internal:AppType"] = "Internal",
            ["ExtendIdentitySettings:EnableJWtAuthentication"] = "true",
            ["ExtendIdentitySettings:JwtIssuerSigningKey"] = SigningKey,
        }.Concat(_settings).GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.Last().Value));

        // The version is read from the bare server string, since the test database is dropped and
        // rebuilt after start.
        var serverVersion = ServerVersion.AutoDetect(Server);
        builder.Services.AddDbContext<OrganDbContext>(o => o.UseMySql(ConnectionString, serverVersion));
        builder.Services.AddAppIdentity(builder.Configuration, builder.Environment);
        builder.Services.AddOrganManager(builder.Configuration, builder.Environment);
        builder.Services.AddClaimsManager();
        // This must follow AddAppIdentity, because it rewrites the context registration that call
        // made.
        UseMariaDb<OrganUserIdentityDbContext>(builder.Services, ConnectionString, serverVersion);
        // The OrganAuthorize policy names WeChatWeb, which AddAppIdentity leaves to the host.
        builder.Services.AddAuthentication().AddCookie("WeChatWeb");
        _configure?.Invoke(builder.Services);

        App = builder.Build();
        App.UseAuthentication();
        App.UseAuthorization();
        _map?.Invoke(App);
        await App.StartAsync();
        Client = App.GetTestClient();
        // The Client is taken and the schema built only once the host has started. Tests may use
        // the host only after this method returns.
        await CreateSchemaAsync(App.Services);
    }

    /// <summary>
    /// Swaps the provider AddAppIdentity registered for MariaDB and keeps its other options, such
    /// as the audit interceptor.
    /// </summary>
    public static void UseMariaDb<TContext>(IServiceCollection services, string connectionString, ServerVersion serverVersion)
        where TContext : DbContext
    {
        // ToList takes a copy first, because removing from the collection while enumerating it
        // would throw. The copy is also needed later to replay the old configurations.
        var registered = services.Where(d => d.ServiceType == typeof(IDbContextOptionsConfiguration<TContext>)).ToList();
        registered.ForEach(d => services.Remove(d));
        // The old configurations are replayed into a throwaway builder, and only their
        // interceptors are kept on top of the MySQL provider. Their own provider choice is
        // dropped. At least one registration must exist, since registered[0] supplies the
        // lifetime.
        services.ConfigureDbContext<TContext>((provider, options) =>
        {
            var given = new DbContextOptionsBuilder<TContext>();
            foreach (var d in registered)
            {
                ((IDbContextOptionsConfiguration<TContext>)(d.ImplementationInstance ?? d.ImplementationFactory!(provider)))
                    .Configure(provider, given);
            }
            options.UseMySql(connectionString, serverVersion)
                .AddInterceptors(given.Options.FindExtension<CoreOptionsExtension>()?.Interceptors ?? []);
        }, registered[0].Lifetime);
    }

    /// <summary>
    /// The contexts' tables, then the schema file that ships with the library.
    /// </summary>
    private static async Task CreateSchemaAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var identity = scope.ServiceProvider.GetRequiredService<OrganUserIdentityDbContext>();
        await identity.Database.EnsureDeletedAsync();
        // As in the example program, EnsureCreatedAsync makes the database and the identity
        // tables. The organ context needs CreateTablesAsync because EnsureCreated skips a database
        // that already has tables.
        await identity.Database.EnsureCreatedAsync();
        var organ = scope.ServiceProvider.GetRequiredService<OrganDbContext>();
        await organ.GetService<IRelationalDatabaseCreator>().CreateTablesAsync();
        await identity.Database.ExecuteSqlRawAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "OrganSchema.sql")));
    }

    public async Task DisposeAsync()
    {
        // The database is dropped while App still exists, since the scope needs its service
        // provider.
        using (var scope = Scope())
        {
            await scope.ServiceProvider.GetRequiredService<OrganUserIdentityDbContext>().Database.EnsureDeletedAsync();
        }
        await App.DisposeAsync();
    }
}
