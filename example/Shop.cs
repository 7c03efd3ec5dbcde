/*
 * Defines the shop sample: an Order entity with an int key, and an EF Core context bound to the
 * Shop connection string name. It also has a startup module that depends on EDataTestModule and a
 * transient service that validates orders and inserts them through the repository.
 */
using BribeVik.Framework;
using BribeVik.Framework.Config;
using BribeVik.Framework.Contexts;
using BribeVik.Framework.Dependency;
using BribeVik.Framework.Domain.Entities;
using BribeVik.Framework.Domain.Repositories;
using BribeVik.Framework.EFCore;
using BribeVik.Framework.Modules;
using BribeVik.Framework.Testing;
using Microsoft.EntityFrameworkCore;

namespace ShopExample;

public class Order : IEntity<int>
{
    public int Id { get; set; }

    public string CustomerName { get; set; } = "";

    public int Quantity { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }
}

[EConnectionStringName("Shop")]
public class ShopDbContext : EDbContext
{
    public ShopDbContext(DbContextOptions<ShopDbContext> options)
        : base(options)
    {
    }

    public DbSet<Order> Orders => Set<Order>();
}

[DependsOn(typeof(EDataTestModule))]
public class ShopModule : EModule
{
}

public class OrderService : ITransientDependency
{
    private readonly IRepository<Order, int> _orderRepository;

    public OrderService(IRepository<Order, int> orderRepository)
    {
        _orderRepository = orderRepository;
    }

    public Order Place(string customerName, int quantity)
    {
        if (string.IsNullOrWhiteSpace(customerName))
        {
            throw new EException("客户名不能为空。");
        }

        // Insert only adds the entity to the current unit of work's context, so Place works only
        // inside a unit of work. CreatedBy stays null when no application context is current.
        return _orderRepository.Insert(new Order
        {
            CustomerName = customerName,
            Quantity = quantity,
            CreatedAt = DateTime.Now,
            CreatedBy = EApplicationContext.Current?.UserId
        });
    }
}
