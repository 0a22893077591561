// Stand-in for the maker's DRALAVAN.Lib.Data.Extension, which cannot be had: the model
// conventions the contexts call and the audit interceptor AddAppIdentity adds.
using System.ComponentModel;
using System.Reflection;
using DRALAVAN.Lib.Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace DRALAVAN.Lib.Data.Extension;

public static class ModelBuilderExtensions
{
    /// <summary>
    /// No entity of the project declares a unique key of its own beyond what its mapping says,
    /// so the model is returned as it is.
    /// </summary>
    public static ModelBuilder ConfigUniqueKey(this ModelBuilder builder) => builder;

    /// <summary>
    /// Stores each [Description] of a mapped property as that column's comment.
    /// </summary>
    public static ModelBuilder ConfigDatabaseDescription(this ModelBuilder builder)
    {
        foreach (var entityType in builder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                var description = property.PropertyInfo?.GetCustomAttribute<DescriptionAttribute>();
                if (description != null)
                {
                    property.SetComment(description.Description);
                }
            }
        }
        return builder;
    }

    /// <summary>
    /// The project's contexts map every entity explicitly, so nothing is added here.
    /// </summary>
    public static ModelBuilder ConfigEntitiesThatImplementedFromIDomainEntity(this ModelBuilder builder, DbContext context)
        => builder;
}

/// <summary>
/// Stamps CreatedUTCTime on added entities and UpdatedUTCTime on added and modified ones.
/// </summary>
public class AuditSaveChangesInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private static void Stamp(DbContext context)
    {
        var now = DateTime.UtcNow;
        foreach (var entry in context.ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Added && entry.Entity is ICreatedUTCTime created)
            {
                created.CreatedUTCTime = now;
            }
            if (entry.State is EntityState.Added or EntityState.Modified && entry.Entity is IUpdatedUTCTime updated)
            {
                updated.UpdatedUTCTime = now;
            }
        }
    }
}
