namespace BribeVik.Framework.Contexts;

/// <summary>
/// 当前调用的上下文（TraceId、UserId、TenantId），随 async 代码流动。
/// </summary>
public sealed class EApplicationContext
{
    private static readonly AsyncLocal<EApplicationContext?> CurrentContext = new AsyncLocal<EApplicationContext?>();

    public static EApplicationContext? Current => CurrentContext.Value;

    public string? TraceId { get; set; }

    public string? UserId { get; set; }

    public string? TenantId { get; set; }

    /// <summary>Makes a new initialized context current; disposing the result puts the previous one back.</summary>
    public static IDisposable BeginScope(Action<EApplicationContext> initialize)
    {
        var context = new EApplicationContext();
        initialize(context);

        EApplicationContext? previous = CurrentContext.Value;
        CurrentContext.Value = context;
        return new EDisposeAction(() => CurrentContext.Value = previous);
    }
}
