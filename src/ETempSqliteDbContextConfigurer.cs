/*
 * Points a DbContext's options at SQLite using a fixed connection string. ETestHost creates one of
 * these per DbContext type by reflection and registers it as that type's configurer.
 */
using BribeVik.Framework.EFCore;
using BribeVik.Framework.EFCore.Configuration;
using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.Testing;

internal sealed class ETempSqliteDbContextConfigurer<TDbContext> : IEDbContextConfigurer<TDbContext>
    where TDbContext : DbContext
{
    private readonly string _connectionString;

    public ETempSqliteDbContextConfigurer(string connectionString)
    {
        _connectionString = connectionString;
    }

    public void Configure(EDbContextConfiguration<TDbContext> configuration)
    {
        configuration.DbContextOptions.UseSqlite(this._connectionString);
    }
}
