using Castle.MicroKernel.Registration;
using BribeVik.Framework.Domain.Repositories;
using BribeVik.Framework.Domain.Uow;
using BribeVik.Framework.Modules;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// Registers the context resolver, the EF unit of work manager and the EF repositories.
/// </summary>
public class EEFCoreModule : EModule
{
    public override void Initialize()
    {
        IocManager.IocContainer.Register(
            Component.For<IDbContextResolver>().ImplementedBy<EDbContextResolver>(),
            Component.For<IUnitOfWorkManager, EUnitOfWorkManager>().ImplementedBy<EUnitOfWorkManager>(),
            Component.For(typeof(IRepository<,>)).ImplementedBy(typeof(EEFCoreRepository<,>)).LifestyleTransient());
    }
}
