/*
 * Builds the EF Core model for the Identity context. Each Identity entity is mapped to an
 * App-prefixed table, and the context configures user extension data and the links between users,
 * roles, organs and classes. The organ and organ-class entities are read from views, and those
 * views rest on tables that migrations leave untouched. OnModelCreating applies the base Identity
 * mapping first, then shared model extensions, then per-entity settings, and finally the private
 * Configure methods. When the same property is configured more than once, the later setting
 * replaces the earlier one.
 */
using System;
using LinqKit;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Core;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.FluentAPI;
using DRALAVAN.Lib.Data.Extension;
using DRALAVAN.Lib.Identity.Organ.Entity;

namespace DRALAVAN.Lib.Identity.Organ.Data
{
    public partial class OrganUserIdentityDbContext : IdentityDbContext<OrganIdentityUser, OrganRole, long, OrganUserClaim, OrganUserRole, OrganUserLogin, OrganRoleClaim, OrganUserToken>
    {
        /// <summary>
        /// Takes options typed to this context, so dependency injection can register it apart from
        /// other contexts.
        /// </summary>
        public OrganUserIdentityDbContext(DbContextOptions<OrganUserIdentityDbContext> options)
            : base(options)
        {
        }
        /// <summary>
        /// 使用ef的方式进行访问 
        /// </summary>
        public virtual DbSet<OrganIdentityUser> Users { get; set; }

        public virtual DbSet<OrganIdentityUserExtendInfo> OrganIdentityUserExtends { get; set; }
        public virtual DbSet<OrganRole> Roles { get; set; }
        public virtual DbSet<OrganUserLogin> UserLogins { get; set; }

        /// <summary>
        /// Link rows between a user, a role and an organ. The composite key is set in
        /// ConfigureUserOrgan.
        /// </summary>
        public virtual DbSet<UserOrgan> UserOrgans { get; set; }

        public virtual DbSet<OrganUserClass> UserClasses { get; set; }

        /// <summary>
        /// Both of these sets are mapped to views, v_OrganClass and v_Organ, not to tables.
        /// </summary>
        public virtual DbSet<OrganClass> OrganClass { get; set; }

        public virtual DbSet<OrganInfo> Organs { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Times the model build so its duration can be written out at the end.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            System.Console.WriteLine("!!!!!!!!!!!!!!! OnModelCreating START !!!!!!!!!!!!!!!");
            // Must run first. The base call maps the Identity entities to their default table
            // names, and the ToTable calls below override them; if the base call came last, it
            // would restore those default names.
            base.OnModelCreating(builder);

            #region 按照ESOP标准配置

            // Applies the shared model extensions to the whole model before any per-entity
            // settings, so the explicit settings below take precedence where they overlap.
            builder
               .ConfigUniqueKey()
               .ConfigDatabaseDescription() //加入数据库注释
               .ConfigEntitiesThatImplementedFromIDomainEntity(this); //添加继承实体的配置

            // These table names match the values in OrganIdentityConsts, so changing one without
            // the other leaves them out of step.
            builder.Entity<OrganIdentityUser>()
                .ToTable("AppUser")
                .Property(s => s.WechatUnionId)
                .HasMaxLength(450);

            builder.Entity<OrganIdentityUser>()
                .Property(e => e.CorpWechatUserId)
                .HasMaxLength(512);
            builder.Entity<OrganIdentityUser>()
                .Property(e => e.DingtalkUserId)
                .HasMaxLength(512);

            builder.Entity<OrganRole>().ToTable("AppRole");


            builder.Entity<OrganUserRole>().ToTable("AppUserRole");

                builder.Entity<OrganUserClaim>().ToTable("AppUserClaim");

                builder.Entity<OrganUserLogin>().ToTable("AppUserLogin")
                    .Property(s => s.ProviderAlterKey)
                    //Ensure MySql unique index row size of this table is less than 3072
                    .HasMaxLength(450);



                builder.Entity<OrganUserToken>().ToTable("AppUserToken");


                builder.Entity<OrganRoleClaim>().ToTable("AppRoleClaim");

            // Sets Id as the key, makes ExtType and ExtValue required, and ties each row to its
            // user through UserId.
            builder.Entity<OrganIdentityUserExtendInfo>().HasKey(e => e.Id);
            builder.Entity<OrganIdentityUserExtendInfo>().ToTable("AppUserExtends");
            builder.Entity<OrganIdentityUserExtendInfo>().Property(e => e.ExtType).IsRequired();
            // ConfigureOrganIdentityUser describes this same relationship again from the user side
            // and adds IsRequired. EF Core merges both into one relationship.
            builder.Entity<OrganIdentityUserExtendInfo>()
                .HasOne(p => p.User)
                .WithMany(u => u.ExtendInformations)
                .HasForeignKey(p => p.UserId);

            builder.Entity<OrganIdentityUserExtendInfo>().Property(e => e.ExtValue).IsRequired();

        
            #endregion


            //v3版本组织机构
            builder.Entity<OrganIdentityUser>(ConfigureOrganIdentityUser);// 用户实体类配置
            builder.Entity<OrganIdentityUserExtendInfo>(ConfigureOrganIdentityUserExtendInfo);// 用户扩展信息实体配置

            builder.Entity<OrganUserClass>(ConfigureOrganUserClass);
            builder.Entity<UserOrgan>(ConfigureUserOrgan);

            #region 用户类型表
            // HasBaseType(null) makes OrganClassRef a root entity instead of part of an
            // inheritance hierarchy. ExcludeFromMigrations lets queries use the OrganClass table
            // while migrations neither create nor alter it.
            builder.Entity<OrganClassRef>(entity =>
            {
                entity.HasBaseType((Type)null!);
                entity.ToTable("OrganClass", t => t.ExcludeFromMigrations());
                entity.HasKey(e => e.Id);
            });

            #endregion

            #region 组织信息表
            // Same pattern as OrganClassRef, applied to the Organ table.
            builder.Entity<OrganInfoRef>(entity =>
            {
                entity.HasBaseType((Type)null!);
                entity.ToTable("Organ", t => t.ExcludeFromMigrations());
                entity.HasKey(e => e.Id);
            });
            #endregion

            builder.Entity<OrganClass>(ConfigureOrganClass);
            builder.Entity<OrganInfo>(ConfigureOrganInfo);


            sw.Stop();
            System.Console.WriteLine($"!!!!!!!!!!!!!!! OnModelCreating END. Total time inside: {sw.ElapsedMilliseconds} ms. !!!!!!!!!!!!!!!");
        }

        #region v3用户上下文调用扩展方法

        private void ConfigureOrganIdentityUser(EntityTypeBuilder<OrganIdentityUser> builder)
        {
            builder.HasMany(x => x.ExtendInformations)
                .WithOne(x => x.User)
                .HasForeignKey(x => x.UserId)
                .IsRequired();
        }
        private void ConfigureOrganIdentityUserExtendInfo(EntityTypeBuilder<OrganIdentityUserExtendInfo> builder)
        {
            builder.Property(x => x.ExtType).IsRequired();
            builder.Property(x => x.ExtValue).IsRequired();
        }

        private void ConfigureOrganUserClass(EntityTypeBuilder<OrganUserClass> builder)
        {
            builder.ToTable("AppUserClass");//2023-12-29
            // A user can hold the same class under different roles. For example, (1, 2, 5) and (1,
            // 3, 5) can both exist, but adding (1, 2, 5) a second time breaks the key.
            builder.HasKey(e =>
                new
                {
                    e.UserId, 
                    e.RoleId, e.ClassId
                }
            );
        }
        private void ConfigureUserOrgan(EntityTypeBuilder<UserOrgan> builder)
        {
            builder.ToTable("AppUserOrgan");//2023-12-29
            // Because CreateUtcTime is part of the key, the same user, role and organ can be
            // stored again under a different creation time. Id is filled by the database but is
            // not part of the key.
            builder.HasKey(m =>
                new
                {
                    m.UserId,
                    m.RoleId,
                    m.OrganId,
                    m.CreateUtcTime
                    
                }
            );
            // Both flags become false in the database when an insert leaves them unset.
            builder.Property(m => m.IsDefault).HasDefaultValue(false);
            builder.Property(m => m.IsDeleted).HasDefaultValue(false);
            // Id is filled by the database on every provider and read back after an insert;
            // UseIdentityColumn is SQL Server's form of it.
            builder.Property(m => m.Id).UseIdentityColumn().ValueGeneratedOnAdd();
            // Deleting a user cascades to that user's organ links. The constraint name is fixed
            // instead of generated.
            builder
                .HasOne(p => p.User)
                .WithMany(u => u.Organs)
                .HasForeignKey(p => p.UserId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("ForeignKey_UserOrgan_AppUser");
        }

        private void ConfigureOrganClass(
            EntityTypeBuilder<OrganClass> builder)
        {
            // A view has no key of its own, so HasKey gives EF a key to track rows by.
            builder.ToView("v_OrganClass");
            builder
                .IsDatabaseView()
                .BasedOn(typeof(OrganClassRef), databaseName: "DRALAVANCreativeSpace")
                ;
            builder.HasKey(x => x.Id);
        }
        private void ConfigureOrganInfo(
            EntityTypeBuilder<OrganInfo> builder)
        {
           builder.ToView("v_Organ");//代替OrganInfo数据表
            builder.HasKey(x => x.Id); 

            // Stores up to 18 digits, two of them after the decimal point.
            builder.Property(e => e.Balance)
                .HasColumnType("decimal(18, 2)");

            builder.Property(e => e.BindingCode).HasMaxLength(256);

            builder.Property(e => e.ContactPhone).HasMaxLength(50);

            builder.Property(e => e.CreateDate).HasColumnType("datetime");

            // The default for CreateDate depends on the provider. SQL Server uses getdate(), MySQL
            // uses CURRENT_TIMESTAMP, and any other provider gets no database default.
            if (Database.IsSqlServer())
            {
                builder.Property(e => e.CreateDate)
                .HasDefaultValueSql("(getdate())");
            }
            else if (Database.IsMySql())
            {
                builder.Property(e => e.CreateDate)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");
            }
           

            builder.Property(e => e.DistrictCode).HasMaxLength(8);

            builder.Property(e => e.Email).HasMaxLength(256);

            builder.Property(e => e.LockoutEnd).HasColumnType("datetime");

            builder.Property(e => e.LockoutEndDateUtc).HasColumnType("datetime");

            builder.Property(e => e.Name).HasMaxLength(256);

            builder.Property(e => e.NormalizedEmail).HasMaxLength(256);

            builder.Property(e => e.NormalizedUserName).HasMaxLength(256);

            builder.Property(e => e.Password).HasMaxLength(256);
           
            builder.Property(e => e.UserName).HasMaxLength(256);

            builder.Property(e => e.UserToken).HasMaxLength(256);

            // Links the v_Organ view to OrganInfoRef and a database name through the
            // view-migration fluent API, as ConfigureOrganClass does for OrganClassRef.
            builder
               .IsDatabaseView()
               .BasedOn(typeof(OrganInfoRef), databaseName: "DRALAVANCreativeSpace")
               ;

        }
        #endregion


    }
}
