using BribeVik.Framework.Dependency;

namespace BribeVik.Framework;

/// <summary>
/// Options of one EBootstrapper: the container the caller hands in.
/// </summary>
public sealed class EBootstrapperOptions
{
    public IIocManager IocManager { get; set; } = null!;
}
