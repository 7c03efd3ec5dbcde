/*
 * Collects host settings fluently and hands them to ETestHost in Build. The assembly of TDbContext
 * is always the first declared assembly. Single-valued settings keep the last call, while
 * assemblies and seeds accumulate. JSON seeding and the AutoMapper load check run immediately, so
 * a missing file fails here and not in Build.
 */
using System.Reflection;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.EFCore;
using BribeVik.Framework.Modules;
using BribeVik.Framework.ObjectMapping;
using Microsoft.AspNetCore.Http;

namespace BribeVik.Framework.Testing;

public sealed class ETestHostBuilder<TDbContext>
    where TDbContext : EDbContext
{
    /// <summary>
    /// 约定的模块程序集名。BribeVik.Framework.Testing 不引用 AutoMapper 包；
    /// 装配的话由调用方显式声明 <see cref="WithAutoMapper"/>。
    /// </summary>
    private const string AutoMapperAssemblyName = "BribeVik.Framework.AutoMapper";

    /// <summary>
    /// One options object per builder, and every Build passes this same instance to the new host.
    /// </summary>
    private readonly ETestHostOptions _options = new ETestHostOptions();

    public ETestHostBuilder()
    {
        _options.Assemblies.Add(typeof(TDbContext).Assembly);
    }

    /// <summary>
    /// 指明承载宿主注册/种子/连接串的<b>启动模块</b>。
    /// </summary>
    public ETestHostBuilder<TDbContext> WithStartupModule<TModule>()
        where TModule : EModule
    {
        _options.StartupModuleType = typeof(TModule);
        return this;
    }

    /// <summary>
    /// 显式声明本次宿主要用到的程序集。
    ///
    /// 宿主只装配<b>声明过的程序集</b>，而不是整个测试项目编译进来的所有程序集。
    /// </summary>
    public ETestHostBuilder<TDbContext> WithAssemblies(params Assembly[] assemblies)
    {
        // Nulls and already declared assemblies are skipped, keeping the order of first
        // declaration.
        foreach (Assembly assembly in assemblies.Where(a => a != null))
        {
            if (!_options.Assemblies.Contains(assembly))
            {
                _options.Assemblies.Add(assembly);
            }
        }

        return this;
    }

    /// <summary>按名字读 JSON 测试数据并挂到指定实体类型上。读取发生在 Build 之前，所以文件不存在会立刻失败。</summary>
    public ETestHostBuilder<TDbContext> Seed<TEntity>(string pathOrName, string? root = null)
        where TEntity : class
    {
        // Keys are filled per file, so two JSON files for the same type with default int keys both
        // start numbering at 1.
        return Seed<TEntity>(EFakeDataSeeder.ReadFrom<TEntity>(pathOrName, root));
    }

    public ETestHostBuilder<TDbContext> Seed<TEntity>(IEnumerable<TEntity> entities)
        where TEntity : class
    {
        // Seeds are grouped by entity type and appended in call order, and the host writes each
        // group with one SaveChanges.
        if (!_options.Seeds.TryGetValue(typeof(TEntity), out List<object>? bucket))
        {
            bucket = new List<object>();
            _options.Seeds[typeof(TEntity)] = bucket;
        }

        bucket.AddRange(entities.Cast<object>());
        return this;
    }

    /// <summary>每次 Invoke 开启上下文作用域时用它初始化 <see cref="EApplicationContext"/>，例如设置 UserId / TenantId。</summary>
    public ETestHostBuilder<TDbContext> WithContext(Action<EApplicationContext> initialize)
    {
        _options.ContextInitializer = initialize;
        return this;
    }

    /// <summary>将 HTTP 能力也接到应用框架。<see cref="IHttpContextAccessor"/> 总会注册，默认返回 null。</summary>
    public ETestHostBuilder<TDbContext> WithHttpContext(HttpContext httpContext)
    {
        _options.HttpContext = httpContext;
        return this;
    }

    /// <summary>注册一个对象映射器作为默认实现。</summary>
    public ETestHostBuilder<TDbContext> WithObjectMapper(IObjectMapper objectMapper)
    {
        _options.ObjectMapper = objectMapper;
        return this;
    }

    public ETestHostBuilder<TDbContext> WithAutoMapper()
    {
        // 按名称加载确认程序集已输出到测试目录；不直接引用 AutoMapper 包，那是下游的依赖。
        try
        {
            Assembly.Load(new AssemblyName(AutoMapperAssemblyName));
        }
        catch (Exception ex) when (ex is FileNotFoundException or BadImageFormatException)
        {
            // Only a missing or invalid assembly file becomes this explanatory exception; other
            // load errors propagate unchanged.
            throw new EException($"未找到程序集 {AutoMapperAssemblyName}：请先在测试工程引用 {AutoMapperAssemblyName} 包，再调用 WithAutoMapper。", ex);
        }

        // The flag makes the host fail after startup if the container still resolves
        // NullObjectMapper.
        _options.UseAutoMapper = true;
        return this;
    }

    /// <summary>
    /// 删除临时数据库文件失败时不抛异常，而是把文件留在磁盘上。
    /// </summary>
    public ETestHostBuilder<TDbContext> KeepDatabaseOnFailure(bool value = true)
    {
        _options.KeepOnFailure = value;
        return this;
    }

    public ETestHost Build()
    {
        return new ETestHost(_options);
    }
}
