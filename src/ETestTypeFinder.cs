/*
 * Find collects the assembly finder's assemblies and appends the startup module's assembly when it
 * is not among the declared ones. It then removes duplicates and filters every type through the
 * predicate.
 */
using System.Reflection;
using BribeVik.Framework.Reflection;

namespace BribeVik.Framework.Testing;

/// <summary>
/// Finds types in the assembly finder's assemblies, plus the startup module's assembly when it was
/// not declared.
/// </summary>
internal sealed class ETestTypeFinder : ITypeFinder
{
    private readonly IAssemblyFinder _assemblyFinder;
    private readonly List<Assembly> _declared;
    private readonly Type _startupModuleType;

    public ETestTypeFinder(IAssemblyFinder assemblyFinder, List<Assembly> declared, Type startupModuleType)
    {
        _assemblyFinder = assemblyFinder;
        _declared = declared;
        _startupModuleType = startupModuleType;
    }

    public List<Type> Find(Func<Type, bool> predicate)
    {
        List<Assembly> assemblies = _assemblyFinder.GetAllAssemblies();
        if (!_declared.Contains(_startupModuleType.Assembly))
        {
            // If the assembly finder already returned this assembly, Distinct below drops the
            // second copy.
            assemblies.Add(_startupModuleType.Assembly);
        }

        // An exception from GetTypes, such as ReflectionTypeLoadException, passes straight out of
        // Find.
        return assemblies
            .Distinct()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(predicate)
            .ToList();
    }
}
