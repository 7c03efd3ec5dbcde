/*
 * Create runs the caller's options action to obtain the IoC manager. Initialize registers that
 * manager as both IIocManager and IIocResolver, adds a fallback mapper, orders modules depth-first
 * so dependencies come before dependents, and then creates and initializes each module. Dispose
 * disposes the IoC manager, so the bootstrapper owns its lifetime.
 */
using Castle.MicroKernel.Registration;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Modules;
using BribeVik.Framework.ObjectMapping;

namespace BribeVik.Framework;

/// <summary>
/// 从启动模块出发，按 DependsOn 先依赖后自身的顺序初始化每个模块一次。
/// </summary>
public sealed class EBootstrapper : IDisposable
{
    private readonly Type _startupModuleType;
    private readonly IIocManager _iocManager;

    private EBootstrapper(Type startupModuleType, IIocManager iocManager)
    {
        _startupModuleType = startupModuleType;
        _iocManager = iocManager;
    }

    public static EBootstrapper Create<TStartupModule>(Action<EBootstrapperOptions> optionsAction)
        where TStartupModule : EModule
    {
        var options = new EBootstrapperOptions();
        optionsAction(options);
        return new EBootstrapper(typeof(TStartupModule), options.IocManager);
    }

    public void Initialize()
    {
        // The fallback mapper loses to any IObjectMapper that a module or the caller registers.
        _iocManager.IocContainer.Register(
            Component.For<IIocManager, IIocResolver>().Instance(_iocManager),
            Component.For<IObjectMapper>().ImplementedBy<NullObjectMapper>().IsFallback());

        var modules = new List<Type>();
        // Example: AddModule(ShopModule) first recurses into EDataTestModule, which adds its own
        // dependencies and then itself, and ShopModule is added last.
        AddModule(_startupModuleType, modules);
        foreach (Type moduleType in modules)
        {
            // Modules are built with Activator, so each needs a public parameterless constructor.
            // IocManager must be set before Initialize because modules register their services
            // through it.
            var module = (EModule)Activator.CreateInstance(moduleType)!;
            module.IocManager = _iocManager;
            module.Initialize();
        }
    }

    public void Dispose()
    {
        _iocManager.Dispose();
    }

    private static void AddModule(Type moduleType, List<Type> modules)
    {
        // Skipping types already listed means a module shared by several dependents is initialized
        // only once.
        if (modules.Contains(moduleType))
        {
            return;
        }

        foreach (DependsOnAttribute dependsOn in moduleType.GetCustomAttributes(typeof(DependsOnAttribute), true))
        {
            foreach (Type dependedModuleType in dependsOn.DependedModuleTypes)
            {
                AddModule(dependedModuleType, modules);
            }
        }

        modules.Add(moduleType);
    }
}
