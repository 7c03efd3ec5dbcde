/*
 * An empty test module whose only job is to depend on the SQLite EF Core module.
 */
using BribeVik.Framework.EFCore.Sqlite;
using BribeVik.Framework.Modules;

namespace BribeVik.Framework.Testing;

[DependsOn(typeof(EEFCoreSqliteModule))]
public class EDataTestModule : EModule
{
}
