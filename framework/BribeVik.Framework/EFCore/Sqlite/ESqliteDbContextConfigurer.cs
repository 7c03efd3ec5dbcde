using Microsoft.EntityFrameworkCore;
using BribeVik.Framework.EFCore.Configuration;

namespace BribeVik.Framework.EFCore.Sqlite;

/// <summary>
/// Points TDbContext at the SQLite connection string of its configuration section.
/// </summary>
public sealed class ESqliteDbContextConfigurer<TDbContext> : IEDbContextConfigurer<TDbContext>
    where TDbContext : DbContext
{
    private readonly string _connectionString;

    public ESqliteDbContextConfigurer(string connectionString)
    {
        _connectionString = connectionString;
    }

    public void Configure(EDbContextConfiguration<TDbContext> configuration)
    {
        configuration.DbContextOptions.UseSqlite(_connectionString);
    }
}
