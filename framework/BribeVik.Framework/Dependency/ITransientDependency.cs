namespace BribeVik.Framework.Dependency;

/// <summary>
/// Marks a class that RegisterAssemblyByConvention registers as transient.
/// </summary>
public interface ITransientDependency
{
}
