using Microsoft.EntityFrameworkCore;
using BribeVik.Framework.Domain.Uow;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// One EF unit of work: one context per context type, all saved on Complete.
/// </summary>
public sealed class EUnitOfWork : IUnitOfWorkCompleteHandle
{
    private readonly Dictionary<Type, DbContext> _dbContexts = new Dictionary<Type, DbContext>();
    private readonly IDbContextResolver _dbContextResolver;
    private readonly Action _restoreOuter;

    public EUnitOfWork(IDbContextResolver dbContextResolver, Action restoreOuter)
    {
        _dbContextResolver = dbContextResolver;
        _restoreOuter = restoreOuter;
    }

    /// <summary>The context of this unit of work that holds the entity type, made on first use.</summary>
    public DbContext GetDbContext(Type entityType)
    {
        DbContext? context = _dbContexts.Values.FirstOrDefault(c => c.Model.FindEntityType(entityType) != null);
        if (context == null)
        {
            context = _dbContextResolver.Resolve<EDbContext>(string.Empty, null, entityType);
            _dbContexts[context.GetType()] = context;
        }

        return context;
    }

    public void Complete()
    {
        foreach (DbContext context in _dbContexts.Values)
        {
            context.SaveChanges();
        }
    }

    public async Task CompleteAsync()
    {
        foreach (DbContext context in _dbContexts.Values)
        {
            await context.SaveChangesAsync();
        }
    }

    public void Dispose()
    {
        foreach (DbContext context in _dbContexts.Values)
        {
            context.Dispose();
        }

        _restoreOuter();
    }
}
