using AutoMapper;
using Castle.MicroKernel.Registration;
using BribeVik.Framework.Modules;
using BribeVik.Framework.ObjectMapping;
using BribeVik.Framework.Reflection;

namespace BribeVik.Framework.AutoMapper;

/// <summary>
/// Registers an IObjectMapper built from the AutoMapper profiles of every application assembly.
/// </summary>
public class EAutoMapperModule : EModule
{
    public override void Initialize()
    {
        var configuration = new MapperConfiguration(expression =>
            expression.AddMaps(IocManager.Resolve<IAssemblyFinder>().GetAllAssemblies()));

        IocManager.IocContainer.Register(
            Component.For<IObjectMapper>().Instance(new EAutoMapperObjectMapper(configuration.CreateMapper())));
    }
}
