using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.EFCore.Configuration;

/// <summary>
/// Configures the options of every TDbContext that the resolver creates.
/// </summary>
public interface IEDbContextConfigurer<TDbContext>
    where TDbContext : DbContext
{
    void Configure(EDbContextConfiguration<TDbContext> configuration);
}
