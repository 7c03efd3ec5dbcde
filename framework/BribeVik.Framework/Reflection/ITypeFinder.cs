namespace BribeVik.Framework.Reflection;

/// <summary>
/// Finds the types of the application that match a predicate.
/// </summary>
public interface ITypeFinder
{
    List<Type> Find(Func<Type, bool> predicate);
}
