/*
 * Implements the repository by fetching, on every call, the DbSet from the context that the
 * current unit of work holds for the entity type. The repository keeps no context of its own and
 * works only while a unit of work is active.
 */
using Microsoft.EntityFrameworkCore;
using BribeVik.Framework.Domain.Entities;
using BribeVik.Framework.Domain.Repositories;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// IRepository on the context of the current unit of work.
/// </summary>
public class EEFCoreRepository<TEntity, TPrimaryKey> : IRepository<TEntity, TPrimaryKey>
    where TEntity : class, IEntity<TPrimaryKey>
{
    private readonly EUnitOfWorkManager _unitOfWorkManager;

    public EEFCoreRepository(EUnitOfWorkManager unitOfWorkManager)
    {
        _unitOfWorkManager = unitOfWorkManager;
    }

    private DbSet<TEntity> Table
    {
        get
        {
            EUnitOfWork unitOfWork = _unitOfWorkManager.Current
                ?? throw new EException($"仓储 IRepository<{typeof(TEntity).Name}> 只能在工作单元里使用：请在 IUnitOfWorkManager.Begin() 之内调用。");
            return unitOfWork.GetDbContext(typeof(TEntity)).Set<TEntity>();
        }
    }

    public IQueryable<TEntity> GetAll()
    {
        return Table;
    }

    public TEntity Get(TPrimaryKey id)
    {
        // A key that is not found becomes EException instead of a null result.
        return Table.Find(id) ?? throw new EException($"找不到 Id 为 {id} 的 {typeof(TEntity).Name}。");
    }

    public TEntity Insert(TEntity entity)
    {
        // Add only marks the entity as Added; nothing is written until the unit of work saves.
        return Table.Add(entity).Entity;
    }

    public void Delete(TEntity entity)
    {
        Table.Remove(entity);
    }
}
