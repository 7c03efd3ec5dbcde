namespace BribeVik.Framework.ObjectMapping;

/// <summary>
/// The fallback mapper while no module registers a real one; every call throws.
/// </summary>
public sealed class NullObjectMapper : IObjectMapper
{
    public TDestination Map<TDestination>(object source)
    {
        throw new EException("没有注册对象映射器：请让启动模块依赖一个映射模块（例如 EAutoMapperModule），或注册自己的 IObjectMapper。");
    }
}
