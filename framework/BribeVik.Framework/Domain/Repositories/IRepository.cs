using BribeVik.Framework.Domain.Entities;

namespace BribeVik.Framework.Domain.Repositories;

/// <summary>
/// Reads and changes the entities of one type inside the current unit of work.
/// </summary>
public interface IRepository<TEntity, TPrimaryKey>
    where TEntity : class, IEntity<TPrimaryKey>
{
    IQueryable<TEntity> GetAll();

    TEntity Get(TPrimaryKey id);

    TEntity Insert(TEntity entity);

    void Delete(TEntity entity);
}
