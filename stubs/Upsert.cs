// Stand-in for FlexLabs.EntityFrameworkCore.Upsert, which is served only for EF Core 10: the
// UpsertRange(...).On(...).WhenMatched(...).RunAsync(...) calls OrganUserStore makes. Each entity
// is matched on the members of the On key, first among the rows this call adds, then in the
// database; a match takes the WhenMatched assignments, anything else is inserted.
using System.Linq.Expressions;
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
    private IReadOnlyList<MemberExpression> _match = Array.Empty<MemberExpression>();
    private LambdaExpression _update;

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
        _match = body is NewExpression members
            ? members.Arguments.Cast<MemberExpression>().ToList()
            : new[] { (MemberExpression)body };
        return this;
    }

    /// <summary>
    /// The members to set on a matched row, as (stored, given) => new TEntity { Member = ... }.
    /// </summary>
    public UpsertCommand<TEntity> WhenMatched(Expression<Func<TEntity, TEntity, TEntity>> update)
    {
        _update = update;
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
            var isMatch = MatchOf(entity);
            var stored = added.FirstOrDefault(isMatch.Compile())
                ?? await _set.FirstOrDefaultAsync(isMatch, cancellationToken);
            if (stored == null)
            {
                _set.Add(entity);
                added.Add(entity);
            }
            else if (_update != null)
            {
                foreach (var binding in ((MemberInitExpression)_update.Body).Bindings.Cast<MemberAssignment>())
                {
                    var value = Expression.Lambda(binding.Expression, _update.Parameters).Compile().DynamicInvoke(stored, entity);
                    _set.Entry(stored).Property(binding.Member.Name).CurrentValue = value;
                }
            }
        }
        return await _set.GetService<ICurrentDbContext>().Context.SaveChangesAsync(cancellationToken);
    }

    private Expression<Func<TEntity, bool>> MatchOf(TEntity entity)
    {
        var row = Expression.Parameter(typeof(TEntity), "row");
        Expression condition = null;
        foreach (var member in _match)
        {
            var stored = Expression.MakeMemberAccess(row, member.Member);
            var given = Expression.Lambda(member, (ParameterExpression)member.Expression!).Compile().DynamicInvoke(entity);
            // Read through a closure, so the query sends the value as a parameter.
            Expression<Func<object>> value = () => given;
            var equal = Expression.Equal(stored, Expression.Convert(value.Body, stored.Type));
            condition = condition == null ? equal : Expression.AndAlso(condition, equal);
        }
        return Expression.Lambda<Func<TEntity, bool>>(condition!, row);
    }
}
