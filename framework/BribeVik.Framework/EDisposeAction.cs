namespace BribeVik.Framework;

/// <summary>
/// Runs an action when disposed; scopes use it to put the previous value back.
/// </summary>
internal sealed class EDisposeAction : IDisposable
{
    private readonly Action _action;

    public EDisposeAction(Action action)
    {
        _action = action;
    }

    public void Dispose()
    {
        _action();
    }
}
