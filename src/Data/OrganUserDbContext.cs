/*
 * Entity Framework Core context for the identity store. It extends IdentityDbContext with long
 * keys and custom user, role, claim, login and token types, and adds sets for user extension rows,
 * user-organ links, class memberships and classes. OnModelCreating does all the mapping. It lets
 * the Identity base build its model, runs the shared ConfigUniqueKey, ConfigDatabaseDescription
 * and ConfigEntitiesThatImplementedFromIDomainEntity extensions, and renames the Identity tables
 * to App-prefixed names. It then passes each custom entity to a private Configure method, where
 * later calls on the same entity add to or override earlier ones.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DRALAVAN.Lib.Data.Extension;
using DRALAVAN.Lib.Entity;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Data;

/// <summary>
///幼儿测评项目数据库上下文
/// </summary>
public class OrganUserDbContext : IdentityDbContext<
                        OrganIdentityUser,
                        OrganRole,
                        long,
                        OrganUserClaim,
                        OrganUserRole,
                        OrganUserLogin,
                        OrganRoleClaim,
                        OrganUserToken>
{
    public OrganUserDbContext(DbContextOptions<OrganUserDbContext> options) : base(options)
    {
    }
    #region Db tables definition
    /// <summary>
    /// 用户表
    /// </summary> 	
    public virtual DbSet<OrganIdentityUser> Users { get; set; }
    /// <summary>
    /// 用户拓展信息表
    /// </summary>
   public virtual DbSet<OrganIdentityUserExtendInfo> OrganIdentityUserExtends { get; set; }
    /// <summary>
    /// 角色表
    /// </summary>
    public virtual DbSet<OrganRole> Roles { get; set; }
    /// <summary>
    /// 用户登录提供程序信息
    /// </summary>
    public virtual DbSet<OrganUserLogin> UserLogins { get; set; }
    /// <summary>
    /// 用户与机构对应信息表机构信息表
    /// </summary>
    public virtual DbSet<UserOrgan> UserOrgans { get; set; }
    /// <summary>
    /// 班级用户角色表：班级用户角色关系表，用于确定某人在某班内的身份，角色 职责类型
    /// </summary>
    public virtual DbSet<OrganUserClass> UserClasses { get; set; }
    /// <summary>
    /// 班级表
    /// </summary>
    public virtual DbSet<OrganClass> OrganClass { get; set; }
    #endregion

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This must run first because the Identity base sets its own table names, keys and
        // indexes; calling it after the lines below would put back the base table names.
        base.OnModelCreating(builder);

        // These extensions run before the per-entity settings below, so those explicit settings
        // win where both touch the same facet.
        builder.ConfigUniqueKey().ConfigDatabaseDescription()
       .ConfigEntitiesThatImplementedFromIDomainEntity(this);

        builder.Entity<OrganIdentityUser>().ToTable("AppUser")
            .Property(s => s.WechatUnionId).HasMaxLength(450);


        builder.Entity<OrganRole>().ToTable("AppRole");
        builder.Entity<OrganUserRole>().ToTable("AppUserRole");
        builder.Entity<OrganUserClaim>().ToTable("AppUserClaim");

        builder.Entity<OrganUserLogin>().ToTable("AppUserLogin")
            .Property(s => s.ProviderAlterKey).HasMaxLength(450);

        builder.Entity<OrganUserToken>().ToTable("AppUserToken");
        builder.Entity<OrganRoleClaim>().ToTable("AppRoleClaim");

        builder.Entity<OrganIdentityUserExtendInfo>().HasComment("用户扩展信息表:用键值对扩展文本类描述信息");
        // ConfigureOrganIdentityUserExtendInfo sets the same key on Id again, so that second call
        // changes nothing.
        builder.Entity<OrganIdentityUserExtendInfo>().HasKey(e => e.Id);
        // The same table as OrganUserIdentityDbContext maps.
        builder.Entity<OrganIdentityUserExtendInfo>().ToTable("AppUserExtends");
        builder.Entity<OrganIdentityUserExtendInfo>().Property(e => e.ExtType).IsRequired();
        // ConfigureOrganIdentityUser declares this relationship again from the user side and marks
        // it required, so by EF's default for required relationships, deleting a user deletes its
        // extension rows.
        builder.Entity<OrganIdentityUserExtendInfo>().HasOne(p => p.User).WithMany(u => u.ExtendInformations).HasForeignKey(p => p.UserId);
        builder.Entity<OrganIdentityUserExtendInfo>().Property(e => e.ExtValue).IsRequired();

        builder.Entity<OrganIdentityUser>(ConfigureOrganIdentityUser);
        builder.Entity<OrganIdentityUserExtendInfo>(ConfigureOrganIdentityUserExtendInfo);

        builder.Entity<OrganUserClass>(ConfigureOrganUserClass);
        builder.Entity<UserOrgan>(ConfigureUserOrgan);
        builder.Entity<OrganClass>(ConfigureOrganClass);
    }

    private void ConfigureOrganIdentityUser(EntityTypeBuilder<OrganIdentityUser> builder)
    {
        builder.HasMany(x => x.ExtendInformations)
           .WithOne(x => x.User)
           .HasForeignKey(x => x.UserId)
           .IsRequired();
    }
    private void ConfigureOrganIdentityUserExtendInfo(EntityTypeBuilder<OrganIdentityUserExtendInfo> builder)
    {
        builder.HasKey(new[] { nameof(OrganIdentityUserExtendInfo.Id) });
    }
    private void ConfigureOrganUserClass(EntityTypeBuilder<OrganUserClass> builder)
    {
        builder.ToTable("AppUserClass");
        // This composite key gives one row per user, role and class, so a user can hold several
        // roles in one class but not the same role twice.
        builder.HasKey(e => new { e.UserId, e.RoleId, e.ClassId });
    }
    private void ConfigureUserOrgan(EntityTypeBuilder<UserOrgan> builder)
    {
        builder.ToTable("AppUserOrgan");
        // This composite key gives one row per user, role and organ; a second row with the same
        // three values is rejected.
        builder.HasKey(m => new { m.UserId, m.RoleId, m.OrganId });
        builder.Property(m => m.IsDefault).HasDefaultValue(false);
        builder.Property(m => m.IsDeleted).HasDefaultValue(false);
        // Id is a database identity column but not the key, so the database fills it on insert
        // while key lookups use the three columns above.
        builder.Property(m => m.Id).UseIdentityColumn();

        // Deleting an AppUser row deletes its organ links, and the foreign key constraint gets
        // this fixed name instead of a generated one.
        builder.HasOne(p => p.User)
            .WithMany(u => u.Organs)
            .HasForeignKey(p => p.UserId)
            .HasConstraintName("ForeignKey_UserOrgan_AppUser")
            .OnDelete(DeleteBehavior.Cascade);
    }
    private void ConfigureOrganClass(EntityTypeBuilder<OrganClass> builder)
    {
        // Reads come from the view; the getter-only name and level properties of OrganClass are
        // not columns and are computed after loading.
        builder.ToView("v_OrganClass"); //定义了视图那么就会忽略建表语句
    }
}
