namespace BribeVik.Framework;

/// <summary>
/// Runs an action once when disposed; scopes use it to put the previous value back.
/// </summary>
internal sealed class EDisposeAction : IDisposable
{
    private Action? _action;

    public EDisposeAction(Action action)
    {
        _action = action;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _action, null)?.Invoke();
    }
}
