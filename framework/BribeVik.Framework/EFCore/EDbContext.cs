using Microsoft.EntityFrameworkCore;

namespace BribeVik.Framework.EFCore;

/// <summary>
/// Base of the application's contexts. A concrete context takes DbContextOptions of itself.
/// </summary>
public abstract class EDbContext : DbContext
{
    protected EDbContext(DbContextOptions options)
        : base(options)
    {
    }
}
