namespace BribeVik.Framework.Domain.Uow;

/// <summary>
/// Begins units of work.
/// </summary>
public interface IUnitOfWorkManager
{
    IUnitOfWorkCompleteHandle Begin();
}
