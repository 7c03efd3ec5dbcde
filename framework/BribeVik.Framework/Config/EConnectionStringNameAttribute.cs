using System.Reflection;

namespace BribeVik.Framework.Config;

/// <summary>
/// Names the connection string section (ConnectionStrings:{name}) of a context class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class EConnectionStringNameAttribute : Attribute
{
    public EConnectionStringNameAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public static string? GetName(Type type)
    {
        return type.GetCustomAttribute<EConnectionStringNameAttribute>()?.Name;
    }
}
