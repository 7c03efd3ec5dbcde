/*
 * At module initialization, scans all concrete EDbContext types. For each whose connection string
 * name has Provider set to Sqlite, it registers a SQLite configurer, built with that name's
 * ConnectionString, as the context's IEDbContextConfigurer. Contexts without the attribute or with
 * another provider get no configurer from this module.
 */
using Castle.MicroKernel.Registration;
using BribeVik.Framework.Config;
using BribeVik.Framework.EFCore.Configuration;
using BribeVik.Framework.Modules;
using BribeVik.Framework.Reflection;

namespace BribeVik.Framework.EFCore.Sqlite;

/// <summary>
/// Registers a SQLite configurer for each context whose ConnectionStrings:{name}:Provider is Sqlite.
/// </summary>
[DependsOn(typeof(EEFCoreModule))]
public class EEFCoreSqliteModule : EModule
{
    public override void Initialize()
    {
        List<Type> dbContextTypes = IocManager.Resolve<ITypeFinder>()
            .Find(type => type.IsClass && !type.IsAbstract && typeof(EDbContext).IsAssignableFrom(type));

        foreach (Type dbContextType in dbContextTypes)
        {
            string? name = EConnectionStringNameAttribute.GetName(dbContextType);
            // Example: ShopDbContext is named Shop, so it needs ConnectionStrings:Shop:Provider to
            // equal Sqlite exactly; the string comparison is case-sensitive.
            if (name == null || EConfig.Configuration[$"ConnectionStrings:{name}:Provider"] != "Sqlite")
            {
                continue;
            }

            object configurer = Activator.CreateInstance(
                typeof(ESqliteDbContextConfigurer<>).MakeGenericType(dbContextType),
                EConfig.Configuration[$"ConnectionStrings:{name}:ConnectionString"])!;
            IocManager.IocContainer.Register(
                Component.For(typeof(IEDbContextConfigurer<>).MakeGenericType(dbContextType)).Instance(configurer));
        }
    }
}
