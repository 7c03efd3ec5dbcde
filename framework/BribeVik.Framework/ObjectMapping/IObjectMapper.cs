namespace BribeVik.Framework.ObjectMapping;

/// <summary>
/// Maps an object to a new object of another type.
/// </summary>
public interface IObjectMapper
{
    TDestination Map<TDestination>(object source);
}
