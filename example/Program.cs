/*
 * Builds a test host over the shop context with seeded orders and a fixed user id. It places one
 * valid order and one refused order through the service, then prints every stored order and the
 * database path. After the host is disposed, it reports whether the database file is still there.
 */
using BribeVik.Framework;
using BribeVik.Framework.Testing;
using ShopExample;

string databasePath;
using (ETestHost host = ETestHost.For<ShopDbContext>()
           .WithStartupModule<ShopModule>()
           .Seed<Order>("orders")
           .WithContext(context => context.UserId = "alice")
           .Build())
{
    var orderService = host.Resolve<OrderService>();
    await host.InvokeAsync(() =>
    {
        orderService.Place("王五", 3);
        return Task.CompletedTask;
    });

    try
    {
        // An empty customer name makes Place throw EException before anything is inserted, so only
        // the refusal message is printed.
        await host.InvokeAsync(() =>
        {
            orderService.Place("", 1);
            return Task.CompletedTask;
        });
    }
    catch (EException ex)
    {
        Console.WriteLine($"Refused: {ex.Message}");
    }

    foreach (Order order in host.Data<Order>())
    {
        // Rows with no CreatedBy, such as those coming from the seed data, print as seed.
        Console.WriteLine($"Order #{order.Id}: {order.CustomerName} x{order.Quantity}, {order.CreatedAt:yyyy-MM-dd}, by {order.CreatedBy ?? "seed"}");
    }

    databasePath = host.DatabasePaths[typeof(ShopDbContext)];
    Console.WriteLine($"Database: {databasePath}");
}

// databasePath is captured inside the using block because the host is disposed when the block
// ends; this check then shows whether disposal removed the file.
Console.WriteLine(File.Exists(databasePath) ? "Database file still exists" : "Database file deleted");
