/*
 * Tests placeholder resolution and key filling in the fake data seeder, and name lookup and error
 * text in the data source.
 */
using ShopExample;

namespace BribeVik.Framework.Testing.Tests;

public class EFakeDataTests
{
    [Fact]
    public void Seeder_resolves_placeholders_and_fills_default_keys()
    {
        List<Order> orders = EFakeDataSeeder.Read<Order>(
            "[{\"id\":5,\"createdAt\":\"{{now+12h}}\"},{\"id\":0,\"createdAt\":\"{{today}}\"},{}]");

        // The explicit 5 is kept, and the zero Id and the missing Id are filled after it as 6 and
        // 7.
        Assert.Equal(new[] { 5, 6, 7 }, orders.Select(o => o.Id));
        Assert.InRange(orders[0].CreatedAt, DateTime.Now.AddHours(12).AddMinutes(-1), DateTime.Now.AddHours(12));
        Assert.Equal(DateTime.Today, orders[1].CreatedAt);

        // Not an IEntity: no key to fill.
        Assert.Equal(0, Assert.Single(EFakeDataSeeder.Read<OrderDto>("[{}]")).Id);
        // A placeholder written into a string property is expected to be refused with EException.
        Assert.Throws<EException>(() => EFakeDataSeeder.Read<Order>("[{\"customerName\":\"{{yesterday}}\"}]"));
    }

    [Fact]
    public void Source_reads_by_name_and_lists_the_paths_it_tried()
    {
        Assert.Contains("{{now-30d}}", EFakeDataSource.Read("orders"));
        Assert.Null(EFakeDataSource.TryRead("missing"));

        var error = Assert.Throws<EException>(() => EFakeDataSource.Read("missing"));
        // The error lists the locations tried, including a TestData file and a path under the base
        // directory.
        Assert.Contains(Path.Combine("TestData", "missing.json"), error.Message);
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "missing"), error.Message);
    }
}
