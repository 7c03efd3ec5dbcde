using System.Reflection;

namespace BribeVik.Framework.Reflection;

/// <summary>
/// Lists the assemblies of the application.
/// </summary>
public interface IAssemblyFinder
{
    List<Assembly> GetAllAssemblies(bool ignoreFramework = false);
}
