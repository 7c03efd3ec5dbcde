namespace BribeVik.Framework.Dependency;

/// <summary>
/// Resolves registered services.
/// </summary>
public interface IIocResolver
{
    T Resolve<T>();

    object Resolve(Type type);

    bool IsRegistered(Type type);
}
