// Stand-in for FlexLabs.EntityFrameworkCore.Upsert, which is served only for EF Core 10: the
// UpsertRange(...).On(...).WhenMatched(...).RunAsync(...) calls OrganUserStore makes. Each entity
// is matched on the members of the On key, first among the rows this call adds, then in the
// database; a match takes the WhenMatched assignments, anything else is inserted.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class UpsertExtensions
{
    public static UpsertCommand<TEntity> UpsertRange<TEntity>(this DbSet<TEntity> set, IEnumerable<TEntity> entities)
        where TEntity : class
        => new(set, entities);
}

public class UpsertCommand<TEntity> where TEntity : class
{
    private readonly DbSet<TEntity> _set;
    private readonly IEnumerable<TEntity> _entities;
    private IReadOnlyList<(MemberInfo Member, Func<TEntity, object> Read)> _key = Array.Empty<(MemberInfo, Func<TEntity, object>)>();
    private IReadOnlyList<(string Property, Func<TEntity, TEntity, object> Value)> _update = Array.Empty<(string, Func<TEntity, TEntity, object>)>();

    public UpsertCommand(DbSet<TEntity> set, IEnumerable<TEntity> entities)
    {
        _set = set;
        _entities = entities;
    }

    /// <summary>
    /// The key: one member (c => c.A) or several (c => new { c.A, c.B }).
    /// </summary>
    public UpsertCommand<TEntity> On(Expression<Func<TEntity, object>> match)
    {
        var body = match.Body is UnaryExpression unary ? unary.Operand : match.Body;
        var members = body is NewExpression anonymous ? anonymous.Arguments.Cast<MemberExpression>() : new[] { (MemberExpression)body };
        _key = members.Select(member => (member.Member, Expression.Lambda<Func<TEntity, object>>(
            Expression.Convert(member, typeof(object)), match.Parameters).Compile())).ToList();
        return this;
    }

    /// <summary>
    /// The members to set on a matched row, as (stored, given) => new TEntity { Member = ... }.
    /// </summary>
    public UpsertCommand<TEntity> WhenMatched(Expression<Func<TEntity, TEntity, TEntity>> update)
    {
        _update = ((MemberInitExpression)update.Body).Bindings.Cast<MemberAssignment>()
            .Select(binding => (binding.Member.Name, Expression.Lambda<Func<TEntity, TEntity, object>>(
                Expression.Convert(binding.Expression, typeof(object)), update.Parameters).Compile()))
            .ToList();
        return this;
    }

    /// <summary>
    /// Returns the number of rows written.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        var added = new List<TEntity>();
        foreach (var entity in _entities)
        {
            var key = _key.Select(k => k.Read(entity)).ToList();
            var stored = added.FirstOrDefault(row => _key.Select(k => k.Read(row)).SequenceEqual(key))
                ?? await _set.FirstOrDefaultAsync(MatchOf(key), cancellationToken);
            if (stored == null)
            {
                _set.Add(entity);
                added.Add(entity);
                continue;
            }
            foreach (var (property, value) in _update)
            {
                _set.Entry(stored).Property(property).CurrentValue = value(stored, entity);
            }
        }
        return await _set.GetService<ICurrentDbContext>().Context.SaveChangesAsync(cancellationToken);
    }

    private Expression<Func<TEntity, bool>> MatchOf(IReadOnlyList<object> key)
    {
        var row = Expression.Parameter(typeof(TEntity), "row");
        Expression condition = null;
        for (var i = 0; i < _key.Count; i++)
        {
            var stored = Expression.MakeMemberAccess(row, _key[i].Member);
            var given = key[i];
            // Read through a closure, so the query sends the value as a parameter.
            Expression<Func<object>> value = () => given;
            var equal = Expression.Equal(stored, Expression.Convert(value.Body, stored.Type));
            condition = condition == null ? equal : Expression.AndAlso(condition, equal);
        }
        return Expression.Lambda<Func<TEntity, bool>>(condition!, row);
    }
}
