namespace BribeVik.Framework.Domain.Entities;

/// <summary>
/// Primary key helpers for IEntity types.
/// </summary>
public static class EntityHelper
{
    public static string GetPrimaryKeyName(Type entityType)
    {
        bool isEntity = entityType.GetInterfaces()
            .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>));
        if (!isEntity)
        {
            throw new EException($"{entityType.FullName} 没有实现 IEntity<TPrimaryKey>，无法确定主键。");
        }

        return nameof(IEntity<int>.Id);
    }

    /// <summary>True for null, or for the default value of the value's own type.</summary>
    public static bool IsDefaultPrimaryKeyValue(object? value)
    {
        if (value == null)
        {
            return true;
        }

        Type type = value.GetType();
        return type.IsValueType && value.Equals(Activator.CreateInstance(type));
    }
}
