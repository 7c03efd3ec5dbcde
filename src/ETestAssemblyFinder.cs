/*
 * Supplies the assembly list for a test container. Framework assemblies are found by name prefix,
 * both among those already loaded and among DLLs loaded from the output directory, and the
 * declared business assemblies follow them. The combined list is built once in the constructor and
 * never changes. GetAllAssemblies hands out copies, and with ignoreFramework it returns only the
 * business assemblies.
 */
using System.Reflection;
using BribeVik.Framework.Reflection;

namespace BribeVik.Framework.Testing;

/// <summary>
/// Framework assemblies are matched by the ordinal "BribeVik.Framework" name prefix. Business
/// assemblies are only the ones passed in.
/// </summary>
internal sealed class ETestAssemblyFinder : IAssemblyFinder
{
    private const string FrameworkPrefix = "BribeVik.Framework";

    private readonly List<Assembly> _business;
    private readonly List<Assembly> _all;

    public ETestAssemblyFinder(IEnumerable<Assembly> businessAssemblies)
    {
        // Duplicates among the passed assemblies are dropped, keeping the order in which each
        // first appears.
        _business = businessAssemblies.Distinct().ToList();

        // 已加载的框架程序集在前，再补上输出目录里显式加载的框架程序集。
        List<Assembly> frameworkAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly =>
            {
                string? assemblyName = assembly.GetName().Name;
                return assemblyName?.StartsWith(FrameworkPrefix, StringComparison.Ordinal) == true;
            })
            .Concat(LoadFrameworkPackages())
            .ToList();

        // Distinct removes an assembly that shows up both as loaded and as loaded from disk, or
        // both as framework and business.
        _all = frameworkAssemblies
            .Concat(_business)
            .Distinct()
            .ToList();
    }

    public List<Assembly> GetAllAssemblies(bool ignoreFramework = false)
    {
        if (!ignoreFramework)
        {
            return new List<Assembly>(_all);
        }

        return new List<Assembly>(_business);
    }

    // 显式加载输出目录里的框架程序集（测试程序集除外），尚未被用到的框架程序集也能被列进来。
    private static List<Assembly> LoadFrameworkPackages()
    {
        var result = new List<Assembly>();

        string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll", SearchOption.TopDirectoryOnly);
        foreach (string file in files)
        {
            string fileName = Path.GetFileNameWithoutExtension(file);
            // Only top-level DLLs with the prefix are considered, and names ending in .Tests are
            // skipped.
            if (!fileName.StartsWith(FrameworkPrefix, StringComparison.Ordinal)
                || fileName.EndsWith(".Tests", StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(file);
                result.Add(Assembly.Load(assemblyName));
            }
            catch (Exception)
            {
                // 不是 .NET 程序集或是 native DLL，跳过，GetAllAssemblies 不必包含它。
            }
        }

        return result;
    }
}
