// Stand-in for the maker's DRALAVAN.Lib.Data.UnitOfWork, which cannot be had: a unit of work over
// one context, with the repository calls OrganManager makes.
using System.Linq.Expressions;
using DRALAVAN.Lib.Data.PagedList;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DRALAVAN.Lib.Data.UnitOfWork;

public interface IUnitOfWork<TContext> where TContext : DbContext
{
    TContext DbContext { get; }
    Task<int> SaveChangesAsync();
    IRepository<TEntity> GetRepository<TEntity>(bool hasCustomRepository = false) where TEntity : class;
}

public interface IRepository<TEntity> where TEntity : class
{
    /// <summary>
    /// Marks just the named properties of the entity modified, so only they are written.
    /// </summary>
    void Update(TEntity entity, params string[] properties);
    void Update(TEntity entity, params Expression<Func<TEntity, object>>[] properties);
    Task<TResult> GetFirstOrDefaultAsync<TResult>(Expression<Func<TEntity, TResult>> selector,
        Expression<Func<TEntity, bool>> filter = null);
    /// <summary>
    /// pageIndex is 0-based; sort is handed to orderBy.
    /// </summary>
    Task<IPagedList<TResult>> GetPagedListAsync<TResult>(Expression<Func<TEntity, TResult>> selector,
        Expression<Func<TEntity, bool>> filter = null,
        Func<IQueryable<TEntity>, string, IOrderedQueryable<TEntity>> orderBy = null,
        int pageIndex = 0, int pageSize = 20, string sort = null);
}

public class UnitOfWork<TContext> : IUnitOfWork<TContext> where TContext : DbContext
{
    public UnitOfWork(TContext context)
    {
        DbContext = context;
    }

    public TContext DbContext { get; }

    public Task<int> SaveChangesAsync() => DbContext.SaveChangesAsync();

    public IRepository<TEntity> GetRepository<TEntity>(bool hasCustomRepository = false) where TEntity : class
        => new Repository<TEntity>(DbContext);
}

public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
{
    private readonly DbContext _context;

    public Repository(DbContext context)
    {
        _context = context;
    }

    public void Update(TEntity entity, params string[] properties)
    {
        var entry = _context.Entry(entity);
        var key = entry.Metadata.FindPrimaryKey()!;
        // An instance with the same key that the context already tracks takes the new values.
        var tracked = _context.Set<TEntity>().Local
            .FindEntryUntyped(key.Properties.Select(p => entry.Property(p.Name).CurrentValue));
        if (tracked == null)
        {
            _context.Attach(entity);
            tracked = entry;
        }
        foreach (var property in properties)
        {
            tracked.Property(property).CurrentValue = entry.Property(property).CurrentValue;
            tracked.Property(property).IsModified = true;
        }
    }

    public void Update(TEntity entity, params Expression<Func<TEntity, object>>[] properties)
        => Update(entity, properties.Select(PropertyName).ToArray());

    private static string PropertyName(Expression<Func<TEntity, object>> property)
    {
        var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
        return ((MemberExpression)body).Member.Name;
    }

    public Task<TResult> GetFirstOrDefaultAsync<TResult>(Expression<Func<TEntity, TResult>> selector,
        Expression<Func<TEntity, bool>> filter = null)
        => Query(filter).Select(selector).FirstOrDefaultAsync();

    public Task<IPagedList<TResult>> GetPagedListAsync<TResult>(Expression<Func<TEntity, TResult>> selector,
        Expression<Func<TEntity, bool>> filter = null,
        Func<IQueryable<TEntity>, string, IOrderedQueryable<TEntity>> orderBy = null,
        int pageIndex = 0, int pageSize = 20, string sort = null)
    {
        var query = Query(filter);
        if (orderBy != null)
        {
            query = orderBy(query, sort);
        }
        return query.Select(selector).ToPagedListAsync(pageIndex, pageSize);
    }

    private IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> filter)
    {
        var query = _context.Set<TEntity>().AsNoTracking();
        return filter == null ? query : query.Where(filter);
    }
}

public static class UnitOfWorkServiceCollectionExtensions
{
    public static IServiceCollection AddUnitOfWork<TContext>(this IServiceCollection services) where TContext : DbContext
        => services.AddScoped<IUnitOfWork<TContext>, UnitOfWork<TContext>>();
}
