/*
 * Hosts a full application container for tests. The constructor claims the single host slot and
 * swaps in its own IoC manager plus a process-wide configuration holding temporary SQLite
 * connection strings. It then boots the startup module, registers test-only services, creates each
 * database schema and writes the seeds. Invoke and InvokeAsync run test code inside a context
 * scope and unit of work, while Data and Seed use a throwaway DbContext outside any unit of work.
 * Dispose undoes the global changes and deletes the database files, and the constructor's catch
 * block does the same when setup fails.
 */
using System.Reflection;
using Castle.MicroKernel.Registration;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Entities;
using BribeVik.Framework.Domain.Repositories;
using BribeVik.Framework.Domain.Uow;
using BribeVik.Framework.EFCore;
using BribeVik.Framework.EFCore.Configuration;
using BribeVik.Framework.ObjectMapping;
using BribeVik.Framework.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BribeVik.Framework.Testing;

/// <summary>
/// 测试宿主：装配一份接近真实的容器，给每个库分一个临时 SQLite 文件，灌入测试数据后
/// 暴露 UnitOfWork/仓储，测完把文件删掉。
///
/// 不起任何监听端口，断言直接落在真实组件上。
/// </summary>
public sealed class ETestHost : IDisposable
{
    /// <summary>
    /// Shared by all instances and changed only through Interlocked, so two concurrent constructors
    /// cannot both pass the check.
    /// </summary>
    private static int _activeHostCount;

    private readonly IocManager _iocManager;
    private readonly EBootstrapper _bootstrapper;
    private readonly IDisposable _resolverOverride;
    private readonly Dictionary<Type, string> _databasePaths;
    private readonly bool _keepOnFailure;
    private readonly Action<EApplicationContext>? _contextInitializer;
    private readonly IConfiguration _originalConfiguration;
    private bool _disposed;

    internal ETestHost(ETestHostOptions options)
    {
        _keepOnFailure = options.KeepOnFailure;
        _contextInitializer = options.ContextInitializer;
        _databasePaths = new Dictionary<Type, string>();

        List<Assembly> assemblies = options.Assemblies;

        // EConfig 是进程级静态：两个宿主会互相覆盖彼此的连接串。禁止叠加，一个宿主结束前不能开第二个。
        if (Interlocked.Increment(ref _activeHostCount) > 1)
        {
            // Undoes the increment that failed the check, so a later host can still start.
            Interlocked.Decrement(ref _activeHostCount);
            throw new EException("已有一个测试宿主在运行：框架配置 EConfig 是进程级静态，同时存在两个宿主会互相覆盖连接串。请用 using 包住宿主，并在建下一个之前释放掉当前宿主。");
        }

        // Saved before anything changes, so both Dispose and the failure path can restore it.
        _originalConfiguration = Config.EConfig.Configuration;

        try
        {
            _iocManager = new IocManager();
            // Makes this host's container the global resolver until the returned handle is
            // disposed.
            _resolverOverride = Dependency.IocManager.UseResolver(_iocManager);

            Type startupModuleType = options.StartupModuleType;

            // 只发现宿主声明的那批程序集，不混入测试工程里别的程序集。
            var finder = new ETestAssemblyFinder(assemblies);
            // Registered before bootstrapping, so the container already holds these finders when
            // startup begins.
            _iocManager.IocContainer.Register(
                Component.For<IAssemblyFinder>().Instance(finder),
                Component.For<ITypeFinder>().Instance(new ETestTypeFinder(finder, assemblies, startupModuleType)));

            foreach (Assembly assembly in assemblies)
            {
                _iocManager.RegisterAssemblyByConvention(assembly);
            }

            // 给每个 DbContext 备一个临时 SQLite 文件，并以命名连接串配置段写进 EConfig。
            // 在启动之前换掉 EConfig，启动期读到的就是临时库的连接串。
            var databaseStrings = new Dictionary<string, string?>();
            foreach (Type dbContextType in FindDbContextTypes(assemblies))
            {
                // Each context gets a unique file in the temp directory: bribevik_test_, then 32
                // hex digits, then .db.
                string databasePath = Path.Combine(Path.GetTempPath(), $"bribevik_test_{Guid.NewGuid():N}.db");
                _databasePaths[dbContextType] = databasePath;

                string? connectionName = Config.EConnectionStringNameAttribute.GetName(dbContextType);
                // A context without a connection-string name still gets a file and later a
                // configurer, but no configuration entry.
                if (!string.IsNullOrWhiteSpace(connectionName))
                {
                    databaseStrings[$"ConnectionStrings:{connectionName}:ConnectionString"] = $"Data Source={databasePath}";
                    databaseStrings[$"ConnectionStrings:{connectionName}:Provider"] = "Sqlite";
                }
            }

            Config.EConfig.UseConfiguration(new ConfigurationBuilder()
                .AddInMemoryCollection(databaseStrings)
                .Build());

            // 启动模块类型到运行时才知道，只能反射调用泛型的 Create。
            MethodInfo create = typeof(EBootstrapper).GetMethod(nameof(EBootstrapper.Create))!
                .MakeGenericMethod(startupModuleType);
            // The bootstrapper is handed this host's IoC manager, so modules register into the
            // same container the host resolves from.
            _bootstrapper = (EBootstrapper)create.Invoke(null, new object[]
            {
                new Action<EBootstrapperOptions>(bo => bo.IocManager = _iocManager)
            })!;

            this._bootstrapper.Initialize();

            _iocManager.IocContainer.Register(
                Component.For<IServiceProvider>().Instance(new EContainerServiceProvider(_iocManager)));

            ApplyWebAndMapping(options);

            // Configurers are registered after Initialize and must exist before EnsureCreated,
            // which is the first place this class creates a context.
            RegisterTempSqliteConfigurers();

            // Schemas must exist before the seeds are written.
            EnsureCreated();
            ApplySeeds(options.Seeds);
        }
        catch
        {
            // Failure cleanup mirrors Dispose. Fields assigned after the failing step are still
            // null, which is why the null checks are here.
            Interlocked.Decrement(ref _activeHostCount);
            _resolverOverride?.Dispose();

            try
            {
                // Errors while disposing a half-built bootstrapper are swallowed, so the original
                // exception is the one rethrown.
                this._bootstrapper?.Dispose();
            }
            catch
            {
            }

            Config.EConfig.UseConfiguration(this._originalConfiguration);
            DeleteDatabases();
            throw;
        }
    }

    public IIocManager IocManager => _iocManager;

    public IReadOnlyDictionary<Type, string> DatabasePaths => _databasePaths;

    public static ETestHostBuilder<TDbContext> For<TDbContext>()
        where TDbContext : EDbContext
    {
        return new ETestHostBuilder<TDbContext>();
    }

    public TService Resolve<TService>()
    {
        return _iocManager.Resolve<TService>();
    }

    public IRepository<TEntity, TPrimaryKey> Repository<TEntity, TPrimaryKey>()
        where TEntity : class, IEntity<TPrimaryKey>
    {
        return _iocManager.Resolve<IRepository<TEntity, TPrimaryKey>>();
    }

    /// <summary>
    /// 在一个上下文作用域和工作单元里跑一段业务代码。
    /// </summary>
    public async Task InvokeAsync(Func<Task> action)
    {
        // The context scope wraps the unit of work, so the work runs with an initialized context.
        // Complete is reached only when the action returns without throwing.
        IUnitOfWorkManager unitOfWorkManager = _iocManager.Resolve<IUnitOfWorkManager>();
        using (BeginContextScope())
        {
            using (IUnitOfWorkCompleteHandle handle = unitOfWorkManager.Begin())
            {
                await action();
                await handle.CompleteAsync();
            }
        }
    }

    public async Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> func)
    {
        IUnitOfWorkManager unitOfWorkManager = _iocManager.Resolve<IUnitOfWorkManager>();
        using (BeginContextScope())
        {
            using (IUnitOfWorkCompleteHandle handle = unitOfWorkManager.Begin())
            {
                TResult result = await func();
                await handle.CompleteAsync();
                return result;
            }
        }
    }

    public void Invoke(Action action)
    {
        IUnitOfWorkManager unitOfWorkManager = _iocManager.Resolve<IUnitOfWorkManager>();
        using (BeginContextScope())
        {
            using (IUnitOfWorkCompleteHandle handle = unitOfWorkManager.Begin())
            {
                action();
                handle.Complete();
            }
        }
    }

    private IDisposable BeginContextScope()
    {
        // Without a configured initializer, each scope gets a fresh 32-character TraceId. A
        // configured initializer replaces this default entirely.
        Action<EApplicationContext> initialize = _contextInitializer ?? (context => context.TraceId = Guid.NewGuid().ToString("N"));
        return EApplicationContext.BeginScope(initialize);
    }

    public List<TEntity> Data<TEntity>()
        where TEntity : class
    {
        using (DbContext context = CreateContextFor(typeof(TEntity)))
        {
            // Uses a fresh, untracked context on each call and loads the whole table.
            return context.Set<TEntity>().AsNoTracking().ToList();
        }
    }

    /// <summary>
    /// 直接往库里写一批实体，不经过工作单元。
    /// 只给种子数据和场景准备用，业务断言通常该走 UnitOfWork。
    /// </summary>
    public void Seed<TEntity>(IEnumerable<TEntity> entities)
        where TEntity : class
    {
        // Writes through its own context and saves at once, outside any unit of work.
        using (DbContext context = CreateContextFor(typeof(TEntity)))
        {
            context.Set<TEntity>().AddRange(entities);
            context.SaveChanges();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a second Dispose does nothing and the host counter is decremented only
        // once.
        _disposed = true;
        Interlocked.Decrement(ref _activeHostCount);

        _resolverOverride.Dispose();

        try
        {
            this._bootstrapper.Dispose();
        }
        finally
        {
            // Runs even if disposing the bootstrapper throws, so configuration is always restored
            // and files removed.
            Config.EConfig.UseConfiguration(this._originalConfiguration);
            DeleteDatabases();
        }
    }

    private void ApplyWebAndMapping(ETestHostOptions options)
    {
        // The accessor is registered even without a configured HttpContext, in which case it
        // returns null.
        _iocManager.IocContainer.Register(
            Component.For<IHttpContextAccessor>().Instance(new ETestHttpContextAccessor { HttpContext = options.HttpContext }));

        if (options.ObjectMapper != null)
        {
            // IsDefault makes the supplied mapper win over other IObjectMapper registrations.
            _iocManager.IocContainer.Register(
                Component.For<IObjectMapper>().Instance(options.ObjectMapper).IsDefault());
        }

        // 声明了 AutoMapper 却仍是 NullObjectMapper 时直接报错，别让测试静默通过却没测到映射。
        if (options.UseAutoMapper && _iocManager.Resolve<IObjectMapper>() is NullObjectMapper)
        {
            throw new EException("已声明 WithAutoMapper，但容器里仍是 NullObjectMapper —— 说明 AutoMapper 模块没有参与启动。请确认测试工程引用了 BribeVik.Framework.AutoMapper，且其 DLL 已输出到测试目录。");
        }
    }

    private void RegisterTempSqliteConfigurers()
    {
        foreach (KeyValuePair<Type, string> item in _databasePaths)
        {
            // The generic type is only known at runtime, so the configurer is built and registered
            // by reflection, with the temp file as Data Source.
            var configurer = Activator.CreateInstance(
                typeof(ETempSqliteDbContextConfigurer<>).MakeGenericType(item.Key),
                $"Data Source={item.Value}")!;

            Type serviceType = typeof(IEDbContextConfigurer<>).MakeGenericType(item.Key);
            _iocManager.IocContainer.Register(Component.For(serviceType).Instance(configurer));
        }
    }

    private void EnsureCreated()
    {
        foreach (Type dbContextType in _databasePaths.Keys)
        {
            using (DbContext context = CreateContext(dbContextType, null))
            {
                context.Database.EnsureCreated();
            }
        }
    }

    private void ApplySeeds(Dictionary<Type, List<object>> seeds)
    {
        foreach (KeyValuePair<Type, List<object>> seed in seeds)
        {
            using (DbContext context = CreateContextFor(seed.Key))
            {
                // Seeds are added untyped through DbContext.AddRange, with one context and one
                // SaveChanges per entity type.
                context.AddRange(seed.Value);
                context.SaveChanges();
            }
        }
    }

    private DbContext CreateContextFor(Type entityType)
    {
        // Passes the base EDbContext type plus the entity type, leaving the choice of concrete
        // context to the resolver.
        return CreateContext(typeof(EDbContext), entityType);
    }

    private DbContext CreateContext(Type dbContextType, Type? entityType)
    {
        IDbContextResolver resolver = _iocManager.Resolve<IDbContextResolver>();
        // Finds the three-parameter generic Resolve overload by reflection because the context
        // type is a runtime value.
        MethodInfo method = typeof(IDbContextResolver).GetMethods()
            .First(m => m.Name == nameof(IDbContextResolver.Resolve) && m.GetParameters().Length == 3)
            .MakeGenericMethod(dbContextType);

        return (DbContext)method.Invoke(resolver, new object?[] { string.Empty, null, entityType })!;
    }

    private void DeleteDatabases()
    {
        // Pooled SQLite connections keep the files open, so the pools are cleared before deleting.
        SqliteConnection.ClearAllPools();

        foreach (string databasePath in _databasePaths.Values)
        {
            DeleteFile(databasePath);
            // Also removes the WAL and shared-memory side files that SQLite may create next to the
            // database.
            DeleteFile(databasePath + "-wal");
            DeleteFile(databasePath + "-shm");
        }
    }

    private void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // 连接池释放有少许延迟时，删除会暂时失败；保留数据库不影响断言结果。
            if (!_keepOnFailure)
            {
                throw;
            }
        }
    }

    private static List<Type> FindDbContextTypes(List<Assembly> assemblies)
    {
        // Only concrete classes deriving from EDbContext in the declared assemblies get a
        // database.
        return assemblies
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => type.IsClass && !type.IsAbstract && typeof(EDbContext).IsAssignableFrom(type))
            .Distinct()
            .ToList();
    }
}
