using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// Creates contexts configured by their registered IEDbContextConfigurer. For an abstract
/// TDbContext, the concrete context that has a DbSet of entityType is created.
/// </summary>
public interface IDbContextResolver
{
    TDbContext Resolve<TDbContext>(string connectionString, DbConnection? existingConnection, Type? entityType)
        where TDbContext : DbContext;
}
