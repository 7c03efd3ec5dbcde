using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Modules;

/// <summary>
/// A module: EBootstrapper sets its IocManager and calls Initialize after its dependencies'.
/// </summary>
public abstract class EModule
{
    public IIocManager IocManager { get; internal set; } = null!;

    public virtual void Initialize()
    {
    }
}
