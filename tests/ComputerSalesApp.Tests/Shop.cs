using ComputerSalesApp.Data;
using ComputerSalesApp.Models;
using ComputerSalesApp.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComputerSalesApp.Tests;

// A warehouse with stock of one product, a customer and an order of theirs, made afresh for each test.
internal sealed class Shop
{
    /// <summary>
    /// Ten hex characters of a fresh Guid make names and logins unique per shop, so tests sharing
    /// one database don't collide.
    /// </summary>
    public string Tag { get; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public int WarehouseId { get; private set; }
    public int EmployeeId { get; private set; }
    public int CustomerId { get; private set; }
    public int ProductId { get; private set; }
    public int OrderId { get; private set; }

    /// <summary>
    /// The "!" hides a null when the admin account is missing.
    /// </summary>
    public static async Task<UserSession> AdminAsync() =>
        (await new AuthService().AuthenticateAsync("admin", "admin"))!;

    /// <summary>
    /// Single throws unless exactly one section has this name.
    /// </summary>
    public static async Task<TableDefinition> TableAsync(string name) =>
        TableCatalog.CreateTables(await AdminAsync()).Single(t => t.TableName == name);

    /// <summary>
    /// Takes the first column of the first row, used with "returning" to read a new id. It throws
    /// if no row comes back.
    /// </summary>
    public static async Task<int> IdAsync(string sql) =>
        Convert.ToInt32((await Db.QueryAsync(sql)).Rows[0][0]);

    public static async Task<Shop> CreateAsync(int stock = 10)
    {
        var shop = new Shop();
        shop.WarehouseId = await IdAsync($"insert into warehouses (warehouse_number, address, capacity) values ('{shop.Tag}', 'Адрес', 100) returning warehouse_id");
        shop.EmployeeId = await IdAsync("insert into employees (last_name, first_name, position_name, birth_date) values ('Петров', 'Иван', 'Менеджер', '1990-01-01') returning employee_id");
        shop.CustomerId = await IdAsync($"insert into customers (last_name, first_name) values ('{shop.Tag}', 'Покупатель') returning customer_id");
        shop.ProductId = await IdAsync($"insert into products (product_name, manufacturer, price) values ('{shop.Tag}', 'Lenovo', 1500.50) returning product_id");
        // Run through IdAsync only to execute the insert; the inventory id is dropped.
        await IdAsync($"insert into inventory (warehouse_id, product_id, quantity) values ({shop.WarehouseId}, {shop.ProductId}, {stock}) returning inventory_id");
        // Tests assert on this date and use it as the report date.
        shop.OrderId = await shop.OrderAsync("2026-03-01");
        return shop;
    }

    public Task<int> OrderAsync(string date) =>
        IdAsync($"insert into orders (customer_id, employee_id, warehouse_id, order_date, status) values ({CustomerId}, {EmployeeId}, {WarehouseId}, '{date}', 'создан') returning order_id");

    /// <summary>
    /// Rows[0] requires the inventory row made in CreateAsync.
    /// </summary>
    public async Task<int> StockAsync() =>
        Convert.ToInt32((await Db.QueryAsync($"select quantity from syvivel.inventory where warehouse_id = {WarehouseId} and product_id = {ProductId}")).Rows[0][0]);

    /// <summary>
    /// The price matches the product's 1500.50 and is a decimal, as the edit form test expects.
    /// </summary>
    public Dictionary<string, object?> Item(int orderId, int quantity) => new()
    {
        ["order_id"] = orderId, ["product_id"] = ProductId, ["quantity"] = quantity, ["unit_price"] = 1500.50m
    };
}
