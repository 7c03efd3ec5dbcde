using BribeVik.Framework.Domain.Uow;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// Begins EF units of work; the innermost undisposed one is current, async code included.
/// </summary>
public sealed class EUnitOfWorkManager : IUnitOfWorkManager
{
    private readonly AsyncLocal<EUnitOfWork?> _current = new AsyncLocal<EUnitOfWork?>();
    private readonly IDbContextResolver _dbContextResolver;

    public EUnitOfWorkManager(IDbContextResolver dbContextResolver)
    {
        _dbContextResolver = dbContextResolver;
    }

    public EUnitOfWork? Current => _current.Value;

    public IUnitOfWorkCompleteHandle Begin()
    {
        EUnitOfWork? outer = _current.Value;
        var unitOfWork = new EUnitOfWork(_dbContextResolver, () => _current.Value = outer);
        _current.Value = unitOfWork;
        return unitOfWork;
    }
}
