namespace BribeVik.Framework.Domain.Uow;

/// <summary>
/// A begun unit of work: Complete saves it, Dispose without Complete saves nothing.
/// </summary>
public interface IUnitOfWorkCompleteHandle : IDisposable
{
    void Complete();

    Task CompleteAsync();
}
