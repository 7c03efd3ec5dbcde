using AutoMapper;
using BribeVik.Framework.AutoMapper;
using BribeVik.Framework.Modules;
using ShopExample;

// One host at a time: EConfig and the host counter are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeVik.Framework.Testing.Tests;

public class OrderDto
{
    public int Id { get; set; }

    public string CustomerName { get; set; } = "";
}

public class OrderProfile : Profile
{
    public OrderProfile()
    {
        CreateMap<Order, OrderDto>();
    }
}

[DependsOn(typeof(ShopModule), typeof(EAutoMapperModule))]
public class ShopMappingModule : EModule
{
}
