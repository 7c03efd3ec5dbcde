using System.Reflection;
using Castle.Windsor;

namespace BribeVik.Framework.Dependency;

/// <summary>
/// The container of one application: registers and resolves services.
/// </summary>
public interface IIocManager : IIocResolver, IDisposable
{
    IWindsorContainer IocContainer { get; }

    void RegisterAssemblyByConvention(Assembly assembly);
}
