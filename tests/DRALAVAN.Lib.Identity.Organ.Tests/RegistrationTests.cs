/*
 * Checks that the host's registrations, built with the password settings overridden to length 9
 * with a required digit, resolve the Organ identity types, the options and the authorization
 * policy in a request scope. It also checks that registering the organ manager twice leaves one
 * descriptor per service.
 */
using DRALAVAN.Lib.Data.UnitOfWork;
using DRALAVAN.Lib.Identity.Organ.Data;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Organ.Service;
using DRALAVAN.Lib.Identity.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace DRALAVAN.Lib.Identity.Organ.Tests;

public class RegistrationFixture : OrganHost
{
    /// <summary>
    /// These keys are added on top of the host's own configuration, and the first test reads them
    /// back from IdentityOptions.
    /// </summary>
    public RegistrationFixture() : base("organ_registration", new()
    {
        ["ExtendIdentitySettings:PasswordRequiredLength"] = "9",
        ["ExtendIdentitySettings:PasswordRequireDigit"] = "true",
    })
    {
    }
}

public class RegistrationTests : IClassFixture<RegistrationFixture>
{
    private readonly RegistrationFixture _host;

    public RegistrationTests(RegistrationFixture host)
    {
        _host = host;
    }

    [Fact]
    public async Task AddAppIdentity_registers_services_that_resolve_in_a_request_scope()
    {
        using var scope = _host.Scope();
        var services = scope.ServiceProvider;
        Assert.True(services.GetRequiredService<OrganUserIdentityDbContext>().Database.IsMySql());
        Assert.IsType<OrganUserStore>(services.GetRequiredService<IOrganUserStore<OrganIdentityUser, OrganIdentityUserExtendInfo, OrganUserLogin, long>>());
        Assert.IsType<OrganUserManager>(services.GetRequiredService<UserManager<OrganIdentityUser>>());
        Assert.IsType<OrganSignInManager>(services.GetRequiredService<SignInManager<OrganIdentityUser>>());
        Assert.NotNull(services.GetRequiredService<RoleManager<OrganRole>>());
        Assert.IsType<OrganClaimsPrincipalFactory>(services.GetRequiredService<IUserClaimsPrincipalFactory<OrganIdentityUser>>());
        Assert.NotNull(services.GetRequiredService<OrganJwtAuthenticationService>());

        var identity = services.GetRequiredService<IOptions<IdentityOptions>>().Value;
        Assert.Equal(9, identity.Password.RequiredLength);
        Assert.True(identity.Password.RequireDigit);
        // Neither lockout nor unique email is set in this fixture's configuration, so these values
        // come from the registration itself.
        Assert.Equal(8, identity.Lockout.MaxFailedAccessAttempts);
        Assert.False(identity.User.RequireUniqueEmail);

        var policy = await services.GetRequiredService<IAuthorizationPolicyProvider>().GetPolicyAsync("OrganAuthorize");
        // The OrganAuthorize policy accepts the Identity application and external cookies and both
        // WeChat schemes, in this order.
        Assert.Equal(new[] { IdentityConstants.ApplicationScheme, IdentityConstants.ExternalScheme, "WeChatWeb", "WeChatInternal" },
            policy!.AuthenticationSchemes);
    }

    [Fact]
    public void AddOrganManager_keeps_what_the_host_registered_first()
    {
        using var scope = _host.Scope();
        // Inside the host, the manager's context is the MySQL one the host set up.
        Assert.True(scope.ServiceProvider.GetRequiredService<IOrganManager>().Context.Database.IsMySql());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IUnitOfWork<OrganDbContext>>());

        // With a fresh collection and empty configuration, the second AddOrganManager call adds no
        // further descriptor for the options, the unit of work or the manager.
        var services = new ServiceCollection();
        var configuration = new ConfigurationBuilder().Build();
        services.AddOrganManager(configuration, _host.App.Environment);
        services.AddOrganManager(configuration, _host.App.Environment);
        Assert.Single(services, d => d.ServiceType == typeof(DbContextOptions<OrganDbContext>));
        Assert.Single(services, d => d.ServiceType == typeof(IUnitOfWork<OrganDbContext>));
        Assert.Single(services, d => d.ServiceType == typeof(IOrganManager));
    }

    [Fact]
    public void AddClaimsManager_registers_the_accessor_and_the_claims_manager()
    {
        using var scope = _host.Scope();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<ClaimsPrincipalAccessor>());
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<DefaultOrganClaimsManager>());
    }
}
