using System.Data.Common;
using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.EFCore.Configuration;

/// <summary>
/// What a configurer gets: the options to build and what the resolver was given.
/// </summary>
public sealed class EDbContextConfiguration<TDbContext>
    where TDbContext : DbContext
{
    public EDbContextConfiguration(string connectionString, DbConnection? existingConnection)
    {
        ConnectionString = connectionString;
        ExistingConnection = existingConnection;
        DbContextOptions = new DbContextOptionsBuilder<TDbContext>();
    }

    public string ConnectionString { get; }

    public DbConnection? ExistingConnection { get; }

    public DbContextOptionsBuilder<TDbContext> DbContextOptions { get; }
}
