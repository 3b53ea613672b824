using System.Data;
using ComputerSalesApp.Data;
using ComputerSalesApp.Models;
using ComputerSalesApp.Services;
using Npgsql;

namespace ComputerSalesApp.Tests;

public sealed class RepositoryTests
{
    private readonly TableRepository _repository = new();
    private readonly AuthService _auth = new();

    /// <summary>
    /// Registers a login equal to the shop's unique tag, linked to its customer, then signs in. An
    /// inactive user gets null despite the "!", which the sign-in test relies on.
    /// </summary>
    private async Task<UserSession> CustomerSessionAsync(Shop shop, bool active = true)
    {
        await _repository.InsertAsync(await Shop.TableAsync("app_users"), new()
        {
            ["login"] = shop.Tag, ["password"] = "secret", ["role"] = "user", ["is_active"] = active,
            ["employee_id"] = null, ["customer_id"] = shop.CustomerId
        });
        return (await _auth.AuthenticateAsync(shop.Tag, "secret"))!;
    }

    private static IEnumerable<DataRow> Rows(DataTable table) => table.Rows.Cast<DataRow>();

    [Fact]
    public async Task SignIn_AdminAndCustomerGetTheirRoles_WrongPasswordAndInactiveUserGetNone()
    {
        Assert.True((await Shop.AdminAsync()).IsAdmin);
        // Expects an "admin" account with password "admin" to exist already.
        Assert.Null(await _auth.AuthenticateAsync("admin", "wrong"));

        var shop = await Shop.CreateAsync();
        var customer = await CustomerSessionAsync(shop);
        Assert.False(customer.IsAdmin);
        Assert.Equal(shop.CustomerId, customer.CustomerId);

        var inactive = await Shop.CreateAsync();
        Assert.Null(await CustomerSessionAsync(inactive, active: false));
    }

    [Fact]
    public async Task Browse_EverySectionLoads_CustomerSeesOnlyOwnRows()
    {
        var shop = await Shop.CreateAsync();
        var other = await Shop.CreateAsync();
        await _repository.InsertAsync(await Shop.TableAsync("order_items"), shop.Item(shop.OrderId, 1));
        await _repository.InsertAsync(await Shop.TableAsync("order_items"), other.Item(other.OrderId, 1));

        var admin = TableCatalog.CreateTables(await Shop.AdminAsync());
        Assert.Equal(10, admin.Count);
        foreach (var table in admin)
        {
            var data = await _repository.LoadTableAsync(table);
            // Every shown header and every hidden column must come back as a column of the loaded
            // data.
            Assert.All(table.Headers.Keys.Concat(table.HiddenColumns), column => Assert.Contains(column, data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        }

        var customer = TableCatalog.CreateTables(await CustomerSessionAsync(shop)).ToDictionary(t => t.TableName);
        // A customer gets exactly these four sections, in this order.
        Assert.Equal(["customers", "products", "orders", "order_items"], customer.Keys);
        var customers = await _repository.LoadTableAsync(customer["customers"]);
        // The second shop's customer exists too, yet only the signed-in customer's row is
        // returned.
        Assert.Equal([shop.CustomerId], Rows(customers).Select(r => (int)r["customer_id"]));
        var orders = await _repository.LoadTableAsync(customer["orders"]);
        Assert.Equal([shop.OrderId], Rows(orders).Select(r => (int)r["order_id"]));
        var items = await _repository.LoadTableAsync(customer["order_items"]);
        // The other shop's item was inserted as well, so this checks that it is filtered out.
        Assert.Equal([shop.OrderId], Rows(items).Select(r => (int)r["order_id"]));
    }

    [Fact]
    public async Task Add_RowAppears_UserCanSignIn_OrderItemTakesStockAndIsRefusedBeyondIt()
    {
        var shop = await Shop.CreateAsync(stock: 10);
        var warehouses = await Shop.TableAsync("warehouses");
        await _repository.InsertAsync(warehouses, new() { ["warehouse_number"] = "N" + shop.Tag, ["address"] = "Тула", ["capacity"] = 7 });
        Assert.Contains(Rows(await _repository.LoadTableAsync(warehouses)), r => (string)r["warehouse_number"] == "N" + shop.Tag && (int)r["capacity"] == 7);

        Assert.Equal(shop.CustomerId, (await CustomerSessionAsync(shop)).CustomerId);

        var items = await Shop.TableAsync("order_items");
        await _repository.InsertAsync(items, shop.Item(shop.OrderId, 3));
        // Stock 10 minus 3 leaves 7.
        Assert.Equal(7, await shop.StockAsync());
        // 8 exceeds the 7 left, so the repository refuses.
        await Assert.ThrowsAsync<UserFriendlyException>(() => _repository.InsertAsync(items, shop.Item(shop.OrderId, 8)));
        // Bypassing the repository, the database drops the row without raising: zero rows
        // affected, and stock stays 7.
        Assert.Equal(0, await Db.ExecuteAsync(
            $"insert into order_items (order_id, product_id, quantity, unit_price) values ({shop.OrderId}, {shop.ProductId}, 8, 1)"));
        Assert.Equal(7, await shop.StockAsync());
    }

    [Fact]
    public async Task Edit_UserPasswordChangesOnlyWhenGiven_OrderItemCountsOldQuantityBack()
    {
        var shop = await Shop.CreateAsync(stock: 10);
        var users = await Shop.TableAsync("app_users");
        var userId = (await CustomerSessionAsync(shop)).UserId;
        Dictionary<string, object?> Values(string? password) => new()
        {
            ["login"] = shop.Tag, ["password"] = password, ["role"] = "user", ["is_active"] = true,
            ["employee_id"] = null, ["customer_id"] = shop.CustomerId
        };

        // A null password leaves the stored one in place.
        await _repository.UpdateAsync(users, userId, Values(null));
        Assert.NotNull(await _auth.AuthenticateAsync(shop.Tag, "secret"));
        await _repository.UpdateAsync(users, userId, Values("changed"));
        Assert.Null(await _auth.AuthenticateAsync(shop.Tag, "secret"));
        Assert.NotNull(await _auth.AuthenticateAsync(shop.Tag, "changed"));

        var items = await Shop.TableAsync("order_items");
        await _repository.InsertAsync(items, shop.Item(shop.OrderId, 4));
        var itemId = await Shop.IdAsync($"select order_item_id from order_items where order_id = {shop.OrderId}");
        // The old 4 counts back first: 10 - 4 + 4 - 10 = 0.
        await _repository.UpdateAsync(items, itemId, shop.Item(shop.OrderId, 10));
        Assert.Equal(0, await shop.StockAsync());
        // Only 10 is available (0 left plus the old 10), so 11 is refused.
        await Assert.ThrowsAsync<UserFriendlyException>(() => _repository.UpdateAsync(items, itemId, shop.Item(shop.OrderId, 11)));
    }

    [Fact]
    public async Task Delete_RemovesRow_ReferencedRowIsRefusedWith23503()
    {
        var shop = await Shop.CreateAsync();
        var warehouses = await Shop.TableAsync("warehouses");
        // A warehouse nothing refers to, so it can be deleted.
        var spare = await Shop.IdAsync($"insert into warehouses (warehouse_number, address, capacity) values ('D{shop.Tag}', 'Тверь', 1) returning warehouse_id");

        await _repository.DeleteAsync(warehouses, spare);
        Assert.DoesNotContain(Rows(await _repository.LoadTableAsync(warehouses)), r => (int)r["warehouse_id"] == spare);

        // The shop's order refers to this warehouse. 23503 is PostgreSQL's foreign key violation,
        // and it arrives as a PostgresException rather than a UserFriendlyException.
        var refused = await Assert.ThrowsAsync<PostgresException>(() => _repository.DeleteAsync(warehouses, shop.WarehouseId));
        Assert.Equal("23503", refused.SqlState);
    }

    [Fact]
    public async Task Audit_InsertUpdateAndDeleteAreRecorded()
    {
        var shop = await Shop.CreateAsync();
        var products = await Shop.TableAsync("products");
        // Inserted with plain SQL, yet the INSERT still shows up in the audit log below.
        var id = await Shop.IdAsync($"insert into products (product_name, manufacturer, price) values ('A{shop.Tag}', 'HP', 10) returning product_id");
        await _repository.UpdateAsync(products, id, new() { ["product_name"] = "B" + shop.Tag, ["manufacturer"] = "HP", ["characteristics"] = null, ["price"] = 12m });
        await _repository.DeleteAsync(products, id);

        // Ordering by audit_id puts the entries in the order the operations ran.
        var log = Rows(await _repository.LoadTableAsync(await Shop.TableAsync("audit_log")))
            .Where(r => (string)r["table_name"] == "products" && (int)r["record_id"] == id)
            .OrderBy(r => (int)r["audit_id"])
            .ToList();
        Assert.Equal(["INSERT", "UPDATE", "DELETE"], log.Select(r => (string)r["operation"]));
        Assert.Contains("B" + shop.Tag, (string)log[1]["new_data"]);
        Assert.Contains("A" + shop.Tag, (string)log[1]["old_data"]);
        Assert.Equal(DBNull.Value, log[2]["new_data"]);
    }

    [Fact]
    public async Task Report_ItemsOfTheDateSortedBothWays_LatestDate_CustomerSeesOnlySelf()
    {
        // Stock 20 covers the 5 + 2 + 9 = 16 units ordered below.
        var shop = await Shop.CreateAsync(stock: 20);
        var other = await Shop.CreateAsync();
        var items = await Shop.TableAsync("order_items");
        var second = await shop.OrderAsync("2026-03-01");
        await _repository.InsertAsync(items, shop.Item(shop.OrderId, 5));
        await _repository.InsertAsync(items, shop.Item(second, 2));
        // The 9 falls on 2026-02-01, so the March report leaves it out.
        await _repository.InsertAsync(items, shop.Item(await shop.OrderAsync("2026-02-01"), 9));
        // An order with no items, used only to make 2026-04-01 the latest date.
        await shop.OrderAsync("2026-04-01");
        var admin = await Shop.AdminAsync();
        var date = new DateTime(2026, 3, 1);

        IEnumerable<int> Quantities(DataTable table) => Rows(table).Select(r => (int)r["quantity"]);
        // The false flag gives 2 then 5, and true reverses it.
        Assert.Equal([2, 5], Quantities(await _repository.LoadCustomerOrderItemsAsync(admin, shop.CustomerId, date, false)));
        Assert.Equal([5, 2], Quantities(await _repository.LoadCustomerOrderItemsAsync(admin, shop.CustomerId, date, true)));
        Assert.Equal(new DateTime(2026, 4, 1), await _repository.LoadLatestOrderDateAsync(shop.CustomerId));
        Assert.Null(await _repository.LoadLatestOrderDateAsync(-1));

        var customer = await CustomerSessionAsync(shop);
        Assert.Equal([shop.CustomerId], Rows(await _repository.LoadCustomersForReportAsync(customer)).Select(r => (int)r["id"]));
        // Asking for another customer's id with a customer session still yields that customer's
        // own items.
        Assert.Equal([2, 5], Quantities(await _repository.LoadCustomerOrderItemsAsync(customer, other.CustomerId, date, false)));
    }
}
