/*
 * Checks how the host chooses the object mapper and HTTP context. It covers AutoMapper with
 * profiles from the declared assemblies, the failure when AutoMapper is requested without its
 * module, and instances given to the builder taking the place of the defaults.
 */
using BribeVik.Framework.ObjectMapping;
using Microsoft.AspNetCore.Http;
using ShopExample;

namespace BribeVik.Framework.Testing.Tests;

public class MappingTests
{
    [Fact]
    public void WithAutoMapper_maps_with_the_profiles_of_the_assemblies()
    {
        using ETestHost host = ETestHost.For<ShopDbContext>().WithStartupModule<ShopMappingModule>()
            .WithAssemblies(typeof(OrderProfile).Assembly).WithAutoMapper().Build();

        // OrderProfile is found through the assembly passed to WithAssemblies, and the Id and
        // CustomerName values are copied.
        OrderDto dto = host.Resolve<IObjectMapper>().Map<OrderDto>(new Order { Id = 3, CustomerName = "张三" });

        Assert.Equal((3, "张三"), (dto.Id, dto.CustomerName));
    }

    [Fact]
    public void WithAutoMapper_without_the_module_fails_and_frees_the_host()
    {
        var builder = ETestHost.For<ShopDbContext>().WithStartupModule<ShopModule>().WithAutoMapper();

        // The error names NullObjectMapper, the fallback the bootstrapper registers, showing no
        // other mapper replaced it. The host built afterwards proves the failed one was released.
        var error = Assert.Throws<EException>(() => builder.Build());

        Assert.Contains(nameof(NullObjectMapper), error.Message);
        using (ETestHost.For<ShopDbContext>().Build())
        {
        }
    }

    [Fact]
    public void Given_mapper_and_http_context_are_the_ones_resolved()
    {
        var httpContext = new DefaultHttpContext();
        var mapper = new GivenMapper();

        using (ETestHost host = ETestHost.For<ShopDbContext>().WithStartupModule<ShopMappingModule>()
                   .WithObjectMapper(mapper).WithHttpContext(httpContext).Build())
        {
            // A mapper given to the builder is resolved in place of the fallback, and the accessor
            // returns the given HTTP context.
            Assert.Same(mapper, host.Resolve<IObjectMapper>());
            Assert.Same(httpContext, host.Resolve<IHttpContextAccessor>().HttpContext);
        }

        using (ETestHost host = ETestHost.For<ShopDbContext>().Build())
        {
            Assert.Null(host.Resolve<IHttpContextAccessor>().HttpContext);
            // With nothing given, the accessor has no HTTP context and the fallback mapper throws
            // EException on Map.
            Assert.Throws<EException>(() => host.Resolve<IObjectMapper>().Map<OrderDto>(new Order()));
        }
    }

    /// <summary>
    /// Mapper that only needs to be recognisable by identity; these tests never call Map.
    /// </summary>
    private sealed class GivenMapper : IObjectMapper
    {
        public TDestination Map<TDestination>(object source)
        {
            throw new NotSupportedException();
        }
    }
}
