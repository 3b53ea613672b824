using System.Data;
using System.Diagnostics;
using ComputerSalesApp.Data;
using ComputerSalesApp.UI;

namespace ComputerSalesApp.Tests;

public sealed class EditRecordFormTests
{
    /// <summary>
    /// Loads the whole table and blocks on it; Single throws unless exactly one row has this id.
    /// </summary>
    private static DataRowView Row(TableDefinition table, int id) =>
        new TableRepository().LoadTableAsync(table).GetAwaiter().GetResult()
            .DefaultView.Cast<DataRowView>().Single(r => (int)r[table.IdColumn] == id);

    // Opens the form for the row, waits for its lists, presses "Сохранить" and returns what it hands on.
    private static Dictionary<string, object?> Save(TableDefinition table, DataRowView row)
    {
        using var form = new EditRecordForm(table, row);
        form.Show();
        var watch = Stopwatch.StartNew();
        // The lists fill asynchronously, so messages are pumped here until every combo box has a
        // selection. After 10 seconds the loop gives up and the click goes ahead anyway.
        while (watch.ElapsedMilliseconds < 10000 && form.Controls.OfType<ComboBox>().Any(c => c.SelectedItem is null))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        // Single needs exactly one button with this caption on the form.
        form.Controls.OfType<Button>().Single(b => b.Text == "Сохранить").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        return form.Values;
    }

    [Fact]
    public void Edit_ValuesCarryTheRowWithTheirTypes()
    {
        var shop = Shop.CreateAsync().GetAwaiter().GetResult();
        var items = Shop.TableAsync("order_items").GetAwaiter().GetResult();
        // Quantity 2 at 1500.50 from Shop.Item, which the second form must hand back as int and
        // decimal.
        new TableRepository().InsertAsync(items, shop.Item(shop.OrderId, 2)).GetAwaiter().GetResult();
        var itemId = Shop.IdAsync($"select order_item_id from order_items where order_id = {shop.OrderId}").GetAwaiter().GetResult();

        var orders = Shop.TableAsync("orders").GetAwaiter().GetResult();
        var orderRow = Row(orders, shop.OrderId);
        var itemRow = Row(items, itemId);

        // Forms are made last: once one exists, blocking on a query would wait for this very thread.
        var order = Save(orders, orderRow);
        Assert.Equal(shop.CustomerId, order["customer_id"]);
        Assert.Equal(shop.WarehouseId, order["warehouse_id"]);
        // Shop.CreateAsync dates its order 2026-03-01.
        Assert.Equal(new DateTime(2026, 3, 1), order["order_date"]);
        Assert.Equal("создан", order["status"]);

        var item = Save(items, itemRow);
        Assert.Equal(shop.ProductId, item["product_id"]);
        Assert.Equal(2, item["quantity"]);
        Assert.Equal(1500.50m, item["unit_price"]);
    }
}
