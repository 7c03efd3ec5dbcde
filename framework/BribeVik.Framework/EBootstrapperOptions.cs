using BribeVik.Framework.Dependency;

namespace BribeVik.Framework;

/// <summary>
/// Options of one EBootstrapper. Without an IocManager the bootstrapper makes its own.
/// </summary>
public sealed class EBootstrapperOptions
{
    public IIocManager? IocManager { get; set; }
}
