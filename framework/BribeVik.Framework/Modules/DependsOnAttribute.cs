namespace BribeVik.Framework.Modules;

/// <summary>
/// Names the modules that must be initialized before this one.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DependsOnAttribute : Attribute
{
    public DependsOnAttribute(params Type[] dependedModuleTypes)
    {
        DependedModuleTypes = dependedModuleTypes;
    }

    public Type[] DependedModuleTypes { get; }
}
