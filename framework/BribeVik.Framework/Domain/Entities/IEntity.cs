namespace BribeVik.Framework.Domain.Entities;

/// <summary>
/// An entity with a primary key named Id.
/// </summary>
public interface IEntity<TPrimaryKey>
{
    TPrimaryKey Id { get; set; }
}
