using System.Reflection;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// IIocManager over a Windsor container.
/// </summary>
public sealed class IocManager : IIocManager
{
    public IocManager()
    {
        IocContainer = new WindsorContainer();
    }

    /// <summary>进程级的解析器，给拿不到注入的框架代码用；由 <see cref="UseResolver"/> 设置。</summary>
    public static IIocResolver? Current { get; private set; }

    public IWindsorContainer IocContainer { get; }

    /// <summary>Makes the resolver current; disposing the result puts the previous one back.</summary>
    public static IDisposable UseResolver(IIocResolver iocResolver)
    {
        IIocResolver? previous = Current;
        Current = iocResolver;
        return new EDisposeAction(() => Current = previous);
    }

    /// <summary>
    /// Each concrete ITransientDependency class of the assembly is registered transient, as itself
    /// and as its default interface (IFoo for Foo).
    /// </summary>
    public void RegisterAssemblyByConvention(Assembly assembly)
    {
        IocContainer.Register(
            Classes.FromAssembly(assembly)
                .BasedOn<ITransientDependency>()
                .WithService.Self()
                .WithService.DefaultInterfaces()
                .LifestyleTransient());
    }

    public T Resolve<T>()
    {
        return IocContainer.Resolve<T>();
    }

    public object Resolve(Type type)
    {
        return IocContainer.Resolve(type);
    }

    public bool IsRegistered(Type type)
    {
        return IocContainer.Kernel.HasComponent(type);
    }

    public void Dispose()
    {
        IocContainer.Dispose();
    }
}
