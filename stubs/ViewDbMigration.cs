// Stand-in for the maker's DRALAVAN.Lib.Data.DbUtility.ViewDbMigration, which cannot be had: it
// records on an entity mapped to a view which table type and database the view is built on. The
// views themselves ship as SQL with the project (src/Data/OrganSchema.sql).
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Core;

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.Core
{
    public class DatabaseViewBuilder
    {
        public const string BasedOnAnnotation = "DatabaseView:BasedOn";
        public const string DatabaseAnnotation = "DatabaseView:Database";

        private readonly EntityTypeBuilder _builder;

        public DatabaseViewBuilder(EntityTypeBuilder builder)
        {
            _builder = builder;
        }

        public DatabaseViewBuilder BasedOn(Type sourceType, string databaseName)
        {
            _builder.HasAnnotation(BasedOnAnnotation, sourceType.FullName);
            _builder.HasAnnotation(DatabaseAnnotation, databaseName);
            return this;
        }
    }
}

namespace DRALAVAN.Lib.Data.DbUtility.ViewDbMigration.FluentAPI
{
    public static class DatabaseViewExtensions
    {
        public static DatabaseViewBuilder IsDatabaseView(this EntityTypeBuilder builder) => new(builder);
    }
}
