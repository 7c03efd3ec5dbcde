/*
 * Adapts the IoC resolver to IServiceProvider. GetService returns null for a null or unregistered
 * type instead of throwing, and otherwise resolves from the container.
 */
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Testing;

internal sealed class EContainerServiceProvider : IServiceProvider
{
    private readonly IIocResolver _iocResolver;

    public EContainerServiceProvider(IIocResolver iocResolver)
    {
        _iocResolver = iocResolver;
    }

    public object? GetService(Type serviceType)
    {
        if (serviceType == null || !this._iocResolver.IsRegistered(serviceType))
        {
            return null;
        }

        return this._iocResolver.Resolve(serviceType);
    }
}
