/*
 * Creates DbContext instances. When the requested type is abstract, it picks the first concrete
 * subclass from the type finder that has a DbSet property for the given entity. It then calls the
 * generic Create through reflection, so the configurer registered for that exact context type
 * builds the options. It throws EException when no such subclass or no configurer exists.
 */
using System.Data.Common;
using System.Reflection;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.EFCore.Configuration;
using BribeVik.Framework.Reflection;
using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// IDbContextResolver that finds concrete contexts through ITypeFinder.
/// </summary>
public sealed class EDbContextResolver : IDbContextResolver
{
    /// <summary>
    /// Looked up once so that Resolve can close Create over a context type that is known only at
    /// run time.
    /// </summary>
    private static readonly MethodInfo CreateMethod = typeof(EDbContextResolver)
        .GetMethod(nameof(Create), BindingFlags.NonPublic | BindingFlags.Instance)!;

    private readonly IIocResolver _iocResolver;
    private readonly ITypeFinder _typeFinder;

    public EDbContextResolver(IIocResolver iocResolver, ITypeFinder typeFinder)
    {
        _iocResolver = iocResolver;
        _typeFinder = typeFinder;
    }

    public TDbContext Resolve<TDbContext>(string connectionString, DbConnection? existingConnection, Type? entityType)
        where TDbContext : DbContext
    {
        Type dbContextType = typeof(TDbContext);
        if (dbContextType.IsAbstract)
        {
            dbContextType = FindDbContextType(dbContextType, entityType);
        }

        // DoNotWrapExceptions lets an EException from Create reach the caller as itself rather
        // than wrapped in TargetInvocationException.
        return (TDbContext)CreateMethod.MakeGenericMethod(dbContextType)
            .Invoke(this, BindingFlags.DoNotWrapExceptions, null, new object?[] { connectionString, existingConnection }, null)!;
    }

    private Type FindDbContextType(Type baseType, Type? entityType)
    {
        // With a null entity type, setType is null and no property type equals null, so no context
        // matches and the lookup throws.
        Type? setType = entityType == null ? null : typeof(DbSet<>).MakeGenericType(entityType);
        Type? dbContextType = _typeFinder
            .Find(type => type.IsClass && !type.IsAbstract && baseType.IsAssignableFrom(type))
            .FirstOrDefault(type => type.GetProperties().Any(property => property.PropertyType == setType));

        return dbContextType ?? throw new EException($"找不到包含 DbSet<{entityType?.Name}> 的 {baseType.Name}：请确认该上下文所在的程序集已声明。");
    }

    private TDbContext Create<TDbContext>(string connectionString, DbConnection? existingConnection)
        where TDbContext : DbContext
    {
        if (!_iocResolver.IsRegistered(typeof(IEDbContextConfigurer<TDbContext>)))
        {
            throw new EException($"没有为 {typeof(TDbContext).FullName} 注册 IEDbContextConfigurer，无法创建该上下文。");
        }

        var configuration = new EDbContextConfiguration<TDbContext>(connectionString, existingConnection);
        _iocResolver.Resolve<IEDbContextConfigurer<TDbContext>>().Configure(configuration);
        // The chosen context type needs a constructor that accepts the built options object, as
        // ShopDbContext's DbContextOptions constructor does.
        return (TDbContext)Activator.CreateInstance(typeof(TDbContext), configuration.DbContextOptions.Options)!;
    }
}
