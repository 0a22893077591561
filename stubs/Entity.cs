// Stand-in for the maker's DRALAVAN.Lib.Entity library, which cannot be had: the entity base
// class and marker interfaces that the project's entities implement.
namespace DRALAVAN.Lib.Entity;

public interface IEntity
{
}

public interface IAggregateRoot
{
}

public abstract class BaseEntity<TKey> : IEntity
{
    public TKey Id { get; set; }
}

public interface ICreatedUTCTime
{
    DateTime CreatedUTCTime { get; set; }
}

public interface IUpdatedUTCTime
{
    DateTime UpdatedUTCTime { get; set; }
}

public interface IAuditableEntity : ICreatedUTCTime, IUpdatedUTCTime
{
}

public interface IStatusfulEntity<TStatus>
{
    TStatus Status { get; set; }
}
