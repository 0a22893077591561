/*
 * Maps organ records, organ classes and organ children to the Organ, OrganClass and OrganChild
 * tables through EF Core. OnModelCreating runs the base configuration, then hands each entity
 * builder to its own private Configure method, which sets the table name, column types, lengths,
 * nullability and database comments. SQL defaults are added only while EF tools build the model at
 * design time. They are picked per provider by asking the Database facade whether it is SQL Server
 * or MySQL, so a provider must already be configured when the model is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;
using DRALAVAN.Lib.Data;
using DRALAVAN.Lib.Data.Core;
using DRALAVAN.Lib.Identity.Organ.Entity;
using DRALAVAN.Lib.Identity.Shared;
using static Microsoft.EntityFrameworkCore.SqlServerDatabaseFacadeExtensions;

namespace DRALAVAN.Lib.Identity.Organ.Data;

public class OrganDbContext : DRALAVAN.Lib.Data.BaseDbContext
{
    public OrganDbContext()
    {
    }

    /// <summary>
    /// Takes options built for this context type and passes them on to BaseDbContext.
    /// </summary>
    public OrganDbContext(DbContextOptions<OrganDbContext> options)
        : base(options)
    {
    }
    
    public virtual DbSet<OrganInfo> Organs { get; set; }
    
    public virtual DbSet<OrganClass> OrganClasses { get; set; }
    public virtual DbSet<OrganChild> OrganChildren { get; set; }
    
    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs BaseDbContext's configuration first, so any later fluent call here for the same
        // property replaces it.
        base.OnModelCreating(builder);

        builder.Entity<OrganInfo>(ConfigureOrgan);
        builder.Entity<OrganClass>(ConfigureOrganClass);
        builder.Entity<OrganChild>(ConfigureOrganChild);
    }


    private void ConfigureOrgan(EntityTypeBuilder<OrganInfo> builder)
    {
        builder.ToTable("Organ");

        // The unique index means a second organ with an existing UserName is rejected by the
        // database, not by EF.
        builder.HasIndex(e => e.UserName, "UserNameIndex")
            .IsUnique(true);

        // The column holds 18 digits with 2 after the point, so a value such as 12.345 cannot be
        // stored exactly.
        builder.Property(e => e.Balance)
            .HasColumnType("decimal(18, 2)");
        builder.Property(e => e.BindingCode)
            .HasMaxLength(256);
        builder.Property(e => e.City)
            .HasComment("城市");
        builder.Property(e => e.ContactPhone)
            .HasMaxLength(50)
           .HasComment("联系电话 最长50");

        builder.Property(e => e.CreateDate)
            .HasColumnType("datetime");

        builder.Property(e => e.District)
            .HasComment("地区");
        builder.Property(e => e.DistrictCode)
            .HasMaxLength(8)
            .HasComment("地区编号（邮编）最长8位");
        builder.Property(e => e.Email)
            .HasMaxLength(256);

        builder.Property(e => e.LockoutEnd)
            .HasColumnType("datetime");
        builder.Property(e => e.LockoutEndDateUtc)
            .HasColumnType("datetime");
        builder.Property(e => e.Name)
            .HasMaxLength(256);
        builder.Property(e => e.NormalizedEmail)
            .HasMaxLength(256);
        builder.Property(e => e.NormalizedUserName)
            .HasMaxLength(256);
        builder.Property(e => e.Password)
            .HasMaxLength(256);
        builder.Property(e => e.Province)
            .HasComment("省份");
        builder.Property(e => e.UserName)
            .HasMaxLength(256);
        builder.Property(e => e.UserToken)
            .HasMaxLength(256);

        // Because these defaults exist only in the design-time model, they reach migrations but
        // not the runtime model. At runtime EF therefore still sends CreateDate's own value on
        // insert.
        if (EF.IsDesignTime)
        {
            // The provider check reads Database, so it needs a configured context. A provider that
            // is neither SQL Server nor MySQL leaves CreateDate without a default.
            if (this.Database.IsSqlServer())
            {
                builder.Property(e => e.CreateDate)
                    .HasDefaultValueSql("(getdate())");
            }
            else if (this.Database.IsMySql())
            {
                builder.Property(e => e.CreateDate)
                    .HasDefaultValueSql("(CURRENT_TIMESTAMP)");
            }
        }
    }
    private void ConfigureOrganClass(EntityTypeBuilder<OrganClass> builder)
    {
        builder.ToTable("OrganClass");
        
        builder.Property(e => e.ClassNamePrefix)
            .HasComment("班级名称前缀（可选）不填根据ClassNameSequence自动填充");
        // When ClassNameSequence is left null, EF leaves it out of the INSERT, and the database
        // fills in the four-name default.
        builder.Property(e => e.ClassNameSequence)
            .HasDefaultValue("托,小,中,大")
            .HasComment("班级名称序列：解决升班问题。英文半角逗号分隔，根据年龄段选取对应的班级名称前缀。注意一定写四个序列名称");
        builder.Property(e => e.ClassNumber)
            .HasComment("班号(一,二....）不需要带“班”字");
        builder.Property(e => e.CustomClassName)
            .HasComment("完全自定义班级名称 会覆盖自动生成的");
        builder.Property(e => e.InitAgeRange)
            .HasComment("入学时班级年龄段：0|1-托班|2-小班|3-中班|4-大班");
        
        // At design time ShowClassAgeStr defaults to true, written as a bit on SQL Server and as 1
        // on MySQL.
        if (EF.IsDesignTime)
        {
            // Only SQL Server and MySQL get a default; other providers get none.
            if (this.Database.IsSqlServer())
            {
                builder.Property(e => e.ShowClassAgeStr)
                    .HasDefaultValueSql("(CONVERT([bit],(1),0))");
            }
            else if (this.Database.IsMySql())
            {
                builder.Property(e => e.ShowClassAgeStr)
                    .HasDefaultValueSql("(1)");
            }
        }
    }
    private void ConfigureOrganChild(EntityTypeBuilder<OrganChild> builder)
    {
        builder.ToTable("OrganChild");

        // The key is set explicitly on Id.
        builder.HasKey(e => e.Id);

        // The optional text columns below are nullable, each with its own length cap.
        builder.Property(e => e.Avatar)
            .IsRequired(false)
            .HasMaxLength(512);
        // Name is the only column here marked NOT NULL, limited to 32 characters.
        builder.Property(e => e.Name)
            .IsRequired(true)
            .HasMaxLength(32);
        builder.Property(e => e.NickName)
            .IsRequired(false)
            .HasMaxLength(32);
        builder.Property(e => e.OtherName)
            .IsRequired(false)
            .HasMaxLength(32);

        builder.Property(e => e.Address)
            .IsRequired(false)
            .HasMaxLength(128);
        builder.Property(e => e.Phone)
            .IsRequired(false)
            .HasMaxLength(16);
        builder.Property(e => e.EmergencyPhone)
            .IsRequired(false)
            .HasMaxLength(16);
        builder.Property(e => e.Father)
            .IsRequired(false)
            .HasMaxLength(32);
        builder.Property(e => e.FatherJob)
            .IsRequired(false)
            .HasMaxLength(32);
        builder.Property(e => e.FatherPhone)
            .IsRequired(false)
            .HasMaxLength(16);
        builder.Property(e => e.FatherWorkplace)
            .IsRequired(false)
            .HasMaxLength(128);
        builder.Property(e => e.Mother)
            .IsRequired(false)
            .HasMaxLength(32);
        builder.Property(e => e.MotherJob)
            .IsRequired(false)
            .HasMaxLength(32);
        builder.Property(e => e.MotherPhone)
            .IsRequired(false)
            .HasMaxLength(16);
        builder.Property(e => e.MotherWorkplace)
            .IsRequired(false)
            .HasMaxLength(128);

        // Id gets newsequentialid() only in SQL Server migrations. On MySQL, and in the runtime
        // model, no database default is declared for Id.
        if (EF.IsDesignTime)
        {
            if (this.Database.IsSqlServer())
            {
                builder.Property(e => e.Id)
                    .HasDefaultValueSql("newsequentialid()");
            }
        }
    }
}
