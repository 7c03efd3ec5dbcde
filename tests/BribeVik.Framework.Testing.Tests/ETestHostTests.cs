/*
 * Exercises the test host with the shop sample: seeding and reading data, the one-live-host rule,
 * file cleanup and restored global state, Invoke commit and rollback, the application context,
 * repository rules, the service provider and the context resolver.
 */
using System.Reflection;
using BribeVik.Framework.Config;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Repositories;
using BribeVik.Framework.Domain.Uow;
using BribeVik.Framework.EFCore;
using ShopExample;

namespace BribeVik.Framework.Testing.Tests;

public class ETestHostTests
{
    /// <summary>
    /// Builds a host with no seeds. Tests also use it to prove that a new host can start once the
    /// previous one has been released.
    /// </summary>
    private static ETestHost BuildShopHost()
    {
        return ETestHost.For<ShopDbContext>().WithStartupModule<ShopModule>().Build();
    }

    [Fact]
    public void Host_seeds_shows_data_refuses_a_second_host_and_deletes_its_file()
    {
        var configuration = EConfig.Configuration;
        string path;
        using (ETestHost host = ETestHost.For<ShopDbContext>()
                   .WithStartupModule<ShopModule>()
                   .Seed<Order>("orders")
                   .Seed(new[] { new Order { Id = 10, CustomerName = "王五", Quantity = 3 } })
                   .Build())
        {
            host.Seed(new[] { new Order { Id = 20, CustomerName = "赵六" } });

            List<Order> orders = host.Data<Order>().OrderBy(o => o.Id).ToList();
            // Ids 1 and 2 come from the orders file, 10 from the builder's seed, and 20 from the
            // seed added after Build.
            Assert.Equal(new[] { 1, 2, 10, 20 }, orders.Select(o => o.Id));
            Assert.Equal("张三", orders[0].CustomerName);
            // The first file row's CreatedAt resolves to about thirty days ago, checked within a
            // one-minute window.
            Assert.InRange(orders[0].CreatedAt, DateTime.Now.AddDays(-30).AddMinutes(-1), DateTime.Now.AddDays(-30));

            path = host.DatabasePaths[typeof(ShopDbContext)];
            Assert.True(File.Exists(path));
            // While a host is alive it is the process's current IocManager, and a second Build is
            // refused with EException.
            Assert.Same(host.IocManager, IocManager.Current);
            Assert.Throws<EException>(() => BuildShopHost());
        }

        // Disposing the host deletes its database file, restores the earlier EConfig configuration
        // and clears IocManager.Current, after which a new host builds.
        Assert.False(File.Exists(path));
        Assert.Same(configuration, EConfig.Configuration);
        Assert.Null(IocManager.Current);
        using (BuildShopHost())
        {
        }
    }

    [Fact]
    public void Host_whose_assembly_cannot_load_its_types_fails_and_frees_the_host()
    {
        var configuration = EConfig.Configuration;
        var builder = ETestHost.For<ShopDbContext>().WithStartupModule<ShopModule>().WithAssemblies(new UnloadableAssembly());

        // UnloadableAssembly makes the type scan fail, and that exception is expected unchanged.
        // The checks below show the half-built host still cleared the current IoC manager and
        // restored the configuration.
        Assert.Throws<ReflectionTypeLoadException>(() => builder.Build());

        Assert.Null(IocManager.Current);
        Assert.Same(configuration, EConfig.Configuration);
        using (BuildShopHost())
        {
        }
    }

    [Fact]
    public async Task Invoke_and_InvokeAsync_save_what_the_action_did()
    {
        using ETestHost host = BuildShopHost();
        var service = host.Resolve<OrderService>();

        // Each invocation saves its own work, so both orders are stored in the order they were
        // placed.
        host.Invoke(() => service.Place("张三", 1));
        await host.InvokeAsync(() =>
        {
            service.Place("李四", 2);
            return Task.CompletedTask;
        });

        Assert.Equal(new[] { "张三", "李四" }, host.Data<Order>().Select(o => o.CustomerName));
    }

    [Fact]
    public void Invoke_that_throws_saves_nothing()
    {
        using ETestHost host = ETestHost.For<ShopDbContext>().WithStartupModule<ShopModule>()
            .Seed(new[] { new Order { Id = 1, CustomerName = "张三" } }).Build();

        // The delete and insert inside the throwing action are discarded, and the action's own
        // exception reaches the caller unchanged.
        var error = Assert.Throws<InvalidOperationException>(() => host.Invoke(() =>
        {
            var repository = host.Repository<Order, int>();
            repository.Delete(repository.Get(1));
            repository.Insert(new Order { CustomerName = "李四" });
            throw new InvalidOperationException("回滚");
        }));

        Assert.Equal("回滚", error.Message);
        Assert.Equal("张三", Assert.Single(host.Data<Order>()).CustomerName);
    }

    [Fact]
    public async Task InvokeAsync_returns_the_result_inside_the_configured_context()
    {
        using (ETestHost host = ETestHost.For<ShopDbContext>().WithStartupModule<ShopModule>()
                   .Seed(new[] { new Order { Id = 1, Quantity = 2 }, new Order { Id = 2, Quantity = 3 } })
                   .WithContext(context => context.UserId = "u-1").Build())
        {
            var result = await host.InvokeAsync(async () =>
            {
                await Task.Yield();
                // The code after Task.Yield resumes as a continuation, showing that the repository
                // and the application context still work after the await; the quantities sum to 2
                // + 3 = 5.
                return (host.Repository<Order, int>().GetAll().Sum(o => o.Quantity), EApplicationContext.Current?.UserId);
            });

            Assert.Equal((5, "u-1"), result);
            host.Invoke(() => { });
            // The application context exists only during an invocation, so Current is null again
            // after Invoke returns.
            Assert.Null(EApplicationContext.Current);
        }

        using (ETestHost host = BuildShopHost())
        {
            // Even without WithContext, an invocation gets a non-empty trace id.
            string? traceId = await host.InvokeAsync(() => Task.FromResult(EApplicationContext.Current?.TraceId));
            Assert.False(string.IsNullOrEmpty(traceId));
        }
    }

    [Fact]
    public void Repository_needs_a_unit_of_work_and_an_existing_id()
    {
        using ETestHost host = BuildShopHost();
        var repository = host.Repository<Order, int>();

        // Inside a unit of work, Get on a missing key throws. Outside one, GetAll throws too,
        // because Table needs a current unit of work.
        using (host.Resolve<IUnitOfWorkManager>().Begin())
        {
            Assert.Throws<EException>(() => repository.Get(42));
        }

        Assert.Throws<EException>(() => repository.GetAll());
    }

    [Fact]
    public void Service_provider_gives_registered_services_and_null_for_others()
    {
        using ETestHost host = BuildShopHost();
        // The host exposes its container as IServiceProvider, and unregistered types give null
        // rather than an exception.
        var provider = host.Resolve<IServiceProvider>();

        Assert.IsType<OrderService>(provider.GetService(typeof(OrderService)));
        Assert.NotNull(provider.GetService(typeof(IRepository<Order, int>)));
        Assert.Null(provider.GetService(typeof(ETestHostTests)));
    }

    [Fact]
    public void Resolver_refuses_an_entity_that_no_context_holds()
    {
        using ETestHost host = BuildShopHost();

        // No EDbContext subclass has a DbSet of OrderDto, so FindDbContextType throws before any
        // configurer is looked up.
        Assert.Throws<EException>(() => host.Resolve<IDbContextResolver>().Resolve<EDbContext>(string.Empty, null, typeof(OrderDto)));
    }

    /// <summary>
    /// Fake assembly whose type listing always fails with a load error, used to drive the failure
    /// path of Build.
    /// </summary>
    private sealed class UnloadableAssembly : Assembly
    {
        public override Type[] GetTypes()
        {
            throw new ReflectionTypeLoadException(Type.EmptyTypes, new Exception?[] { new FileNotFoundException() });
        }

        public override Type[] GetExportedTypes()
        {
            return GetTypes();
        }
    }
}
