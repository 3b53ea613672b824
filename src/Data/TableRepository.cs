/*
 * Reads and writes the application's tables through the static Db helper. Insert, update and
 * delete statements are built from a TableDefinition's field list, with every value passed as a
 * named Npgsql parameter. Two kinds of table take special write paths. The users table uses
 * dedicated statements that hash passwords in the database. Order items are checked against
 * warehouse stock before the write and checked again by row count after it. The remaining methods
 * feed combo boxes, price lookups and a per-customer order report, and non-admin sessions see only
 * their own customer id.
 */
using System.Data;
using ComputerSalesApp.Models;
using ComputerSalesApp.Services;
using Npgsql;

namespace ComputerSalesApp.Data;

internal sealed class TableRepository
{
    /// <summary>
    /// Runs the table's own select text as is and appends an order by clause only when OrderBy has
    /// non-blank text. No parameters are bound.
    /// </summary>
    public Task<DataTable> LoadTableAsync(TableDefinition table)
    {
        var sql = table.SelectSql;

        if (!string.IsNullOrWhiteSpace(table.OrderBy))
            sql += " order by " + table.OrderBy;

        return Db.QueryAsync(sql);
    }

    /// <summary>
    /// Builds the option list for a combo-box field from its ReferenceSql, which must return
    /// columns named id and text. A field with no reference query gets an empty list, with no
    /// placeholder even if it is nullable.
    /// </summary>
    public async Task<List<ComboItem>> LoadComboItemsAsync(FieldDefinition field)
    {
        if (string.IsNullOrWhiteSpace(field.ReferenceSql))
            return new List<ComboItem>();

        var items = new List<ComboItem>();

        // Nullable fields get a leading placeholder item whose Id is null, so the choice can be
        // cleared. It always sits before the database rows.
        if (field.Nullable)
            items.Add(new ComboItem { Id = null, Text = "(не выбрано)" });

        var table = await Db.QueryAsync(field.ReferenceSql!);

        foreach (DataRow row in table.Rows)
        {
            // A null id in the row becomes a null Id, and a null text becomes an empty string
            // instead of failing.
            items.Add(new ComboItem
            {
                Id = row["id"] == DBNull.Value ? null : Convert.ToInt32(row["id"]),
                Text = Convert.ToString(row["text"]) ?? string.Empty
            });
        }

        return items;
    }

    /// <summary>
    /// Lists the products stocked in the warehouse of the given order, with the stock count in each
    /// item's text, for choosing an order item's product.
    /// </summary>
    public async Task<List<ComboItem>> LoadProductsForOrderAsync(int orderId, int? selectedProductId)
    {
        var table = await Db.QueryAsync(
            """
                select
                    p.product_id as id,
                    p.product_name || ' — ' || p.manufacturer || ' (в наличии: ' || i.quantity || ' шт.)' as text
                from syvivel.orders o
                join syvivel.inventory i on i.warehouse_id = o.warehouse_id
                join syvivel.products p on p.product_id = i.product_id
                where o.order_id = @order_id
                  and (i.quantity > 0 or p.product_id = @selected_product_id)
                order by p.product_name, p.manufacturer;
                """,
            p =>
            {
                p.AddWithValue("order_id", orderId);
                // With no selected product, 0 is sent, so the second condition adds no row unless
                // a product has id 0. With a selected product, that product stays listed even at
                // zero stock, so an existing item's current product still appears.
                p.AddWithValue("selected_product_id", selectedProductId ?? 0);
            });

        var items = new List<ComboItem>();

        foreach (DataRow row in table.Rows)
        {
            items.Add(new ComboItem
            {
                Id = row["id"] == DBNull.Value ? null : Convert.ToInt32(row["id"]),
                Text = Convert.ToString(row["text"]) ?? string.Empty
            });
        }

        return items;
    }

    /// <summary>
    /// Returns 0 both when the product does not exist and when its price is null, so callers cannot
    /// tell these cases from a real zero price.
    /// </summary>
    public async Task<decimal> LoadProductPriceAsync(int productId)
    {
        var table = await Db.QueryAsync(
            """
                select price
                from syvivel.products
                where product_id = @product_id;
                """,
            p => p.AddWithValue("product_id", productId));

        if (table.Rows.Count == 0 || table.Rows[0]["price"] == DBNull.Value)
            return 0;

        return Convert.ToDecimal(table.Rows[0]["price"]);
    }

    /// <summary>
    /// Inserts one row. Users go to InsertUserAsync, order items are stock-checked first, and every
    /// other table gets a statement built from its non-password fields in definition order.
    /// </summary>
    public async Task InsertAsync(
        TableDefinition table,
        Dictionary<string, object?> values)
    {
        if (table.IsUsersTable)
        {
            await InsertUserAsync(values);
            return;
        }

        // Passing null for the item id means no existing quantity is added back to the available
        // stock.
        if (table.TableName == "order_items")
            await ValidateOrderItemAvailabilityAsync(values, null);

        // Password fields are left out of the generic statements; only the users path writes them,
        // and it writes them hashed.
        var fields = table.Fields.Where(f => !f.IsPassword).ToList();

        // Column and parameter names both come from ColumnName, so fields [name, price] give
        // insert into schema.table (name, price) values (@name, @price).
        var columns = string.Join(", ", fields.Select(f => f.ColumnName));
        var parameters = string.Join(", ", fields.Select(f => "@" + f.ColumnName));

        var affected = await Db.ExecuteAsync(
            $"insert into {Db.Schema}.{table.TableName} ({columns}) values ({parameters});",
            p => AddParameters(p, fields, values));

        // Zero affected rows after the statement ran means the insert did not take effect. It is
        // reported with the same stock hint as the pre-check.
        if (table.TableName == "order_items" && affected == 0)
            throw new UserFriendlyException(
                "Позиция заказа не была добавлена. Проверьте наличие товара на выбранном складе.");
    }

    /// <summary>
    /// Updates the row whose IdColumn equals id, following the same three paths as InsertAsync.
    /// Every non-password field is overwritten, so a value missing from the dictionary is written
    /// as null.
    /// </summary>
    public async Task UpdateAsync(
        TableDefinition table,
        int id,
        Dictionary<string, object?> values)
    {
        if (table.IsUsersTable)
        {
            await UpdateUserAsync(id, values);
            return;
        }

        // Passing the item id lets the check add this item's current quantity back to the
        // available stock.
        if (table.TableName == "order_items")
            await ValidateOrderItemAvailabilityAsync(values, id);

        var fields = table.Fields.Where(f => !f.IsPassword).ToList();

        var set = string.Join(", ", fields.Select(f => $"{f.ColumnName} = @{f.ColumnName}"));

        var affected = await Db.ExecuteAsync(
            $"update {Db.Schema}.{table.TableName} set {set} where {table.IdColumn} = @id;",
            p =>
            {
                AddParameters(p, fields, values);
                p.AddWithValue("id", id);
            });

        if (table.TableName == "order_items" && affected == 0)
            throw new UserFriendlyException(
                "Позиция заказа не была изменена. Проверьте наличие товара на выбранном складе.");
    }

    /// <summary>
    /// Deletes by the IdColumn key for any table, including users and order items. It does no stock
    /// check and does not check whether a row was removed.
    /// </summary>
    public Task DeleteAsync(TableDefinition table, int id)
    {
        return Db.ExecuteAsync(
            $"delete from {Db.Schema}.{table.TableName} where {table.IdColumn} = @id;",
            p => p.AddWithValue("id", id));
    }

    /// <summary>
    /// Admins get every customer for the report picker; other sessions get only the customer linked
    /// to them. A session with no customer id filters on -1.
    /// </summary>
    public Task<DataTable> LoadCustomersForReportAsync(UserSession session)
    {
        if (session.IsAdmin)
            return Db.QueryAsync(
                """
                    select customer_id as id, concat_ws(' ', last_name, first_name, middle_name) as text
                    from syvivel.customers
                    order by text;
                    """);

        return Db.QueryAsync(
            """
                select customer_id as id, concat_ws(' ', last_name, first_name, middle_name) as text
                from syvivel.customers
                where customer_id = @customer_id
                order by text;
                """,
            p => p.AddWithValue("customer_id", session.CustomerId ?? -1));
    }

    /// <summary>
    /// max over no rows still yields one row holding null, so a customer with no orders gets null
    /// instead of an exception.
    /// </summary>
    public async Task<DateTime?> LoadLatestOrderDateAsync(int customerId)
    {
        var table = await Db.QueryAsync(
            """
                select max(order_date) as order_date
                from syvivel.orders
                where customer_id = @customer_id;
                """,
            p => p.AddWithValue("customer_id", customerId));

        if (table.Rows.Count == 0 || table.Rows[0]["order_date"] == DBNull.Value)
            return null;

        return Convert.ToDateTime(table.Rows[0]["order_date"]);
    }

    /// <summary>
    /// Lists the items of a customer's orders placed on one calendar day, one row per item with its
    /// line total. For non-admins the requested customer id is ignored, and the session's own
    /// customer id, or -1, is used instead.
    /// </summary>
    public Task<DataTable> LoadCustomerOrderItemsAsync(
        UserSession session,
        int requestedCustomerId,
        DateTime orderDate,
        bool descending)
    {
        var customerId = session.IsAdmin
            ? requestedCustomerId
            : session.CustomerId ?? -1;

        // Only one of two fixed keywords is spliced into the text, because a sort direction cannot
        // be bound as a parameter. It orders the items by quantity.
        var order = descending ? "desc" : "asc";

        return Db.QueryAsync(
            $"""
            select
                o.order_id,
                o.order_date,
                concat_ws(' ', c.last_name, c.first_name, c.middle_name) as customer_full_name,
                concat_ws(' ', e.last_name, e.first_name, e.middle_name) as employee_full_name,
                p.product_name,
                p.manufacturer,
                oi.quantity,
                oi.unit_price,
                (oi.quantity * oi.unit_price)::numeric(12,2) as item_total,
                o.status
            from {Db.Schema}.orders o
            join {Db.Schema}.customers c on c.customer_id = o.customer_id
            join {Db.Schema}.employees e on e.employee_id = o.employee_id
            join {Db.Schema}.order_items oi on oi.order_id = o.order_id
            join {Db.Schema}.products p on p.product_id = oi.product_id
            where o.customer_id = @customer_id
              and o.order_date = cast(@order_date as date)
            order by oi.quantity {order};
            """,
            p =>
            {
                p.AddWithValue("customer_id", customerId);
                // The time part is dropped here and the parameter is also cast to date in SQL, so
                // 5 March 14:30 matches orders dated 5 March.
                p.AddWithValue("order_date", orderDate.Date);
            });
    }

    /// <summary>
    /// Throws UserFriendlyException unless an order, a product and a positive quantity are given
    /// and the order's warehouse holds enough of the product. The dictionary must contain all three
    /// keys, because its indexer throws on a missing one.
    /// </summary>
    private static async Task ValidateOrderItemAvailabilityAsync(
    Dictionary<string, object?> values,
    int? orderItemId)
    {
        // A null value becomes 0 and so fails the check below.
        var orderId = Convert.ToInt32(values["order_id"] ?? 0);
        var productId = Convert.ToInt32(values["product_id"] ?? 0);
        var quantity = Convert.ToInt32(values["quantity"] ?? 0);

        if (orderId <= 0 || productId <= 0 || quantity <= 0)
            throw new UserFriendlyException(
                "Выберите заказ, товар и укажите количество больше нуля.");

        var warehouseId = await GetOrderWarehouseIdAsync(orderId);
        var available = await GetAvailableQuantityAsync(warehouseId, productId);

        // For an update, the item's stored quantity counts as available again when the item keeps
        // the same warehouse and product. With 3 in stock and an old quantity of 5, up to 8 may be
        // requested. If the product or the order's warehouse differs, the old quantity is not
        // added.
        if (orderItemId is not null)
        {
            var oldTable = await Db.QueryAsync(
                """
                    select
                        oi.order_id,
                        o.warehouse_id,
                        oi.product_id,
                        oi.quantity
                    from syvivel.order_items oi
                    join syvivel.orders o on o.order_id = oi.order_id
                    where oi.order_item_id = @order_item_id;
                    """,
                p => p.AddWithValue("order_item_id", orderItemId.Value));

            if (oldTable.Rows.Count == 0)
                throw new UserFriendlyException(
                    "Выбранная позиция заказа не найдена. Обновите таблицу и попробуйте снова.");

            var oldRow = oldTable.Rows[0];

            var oldWarehouseId = Convert.ToInt32(oldRow["warehouse_id"]);
            var oldProductId = Convert.ToInt32(oldRow["product_id"]);
            var oldQuantity = Convert.ToInt32(oldRow["quantity"]);

            if (oldWarehouseId == warehouseId && oldProductId == productId)
                available += oldQuantity;
        }

        // A missing stock row and a zero or negative quantity both count as no stock, which gets a
        // separate message from the shortage case below.
        if (available <= 0)
            throw new UserFriendlyException(
                "На выбранном складе нет этого товара.");

        if (quantity > available)
            throw new UserFriendlyException(
                $"Недостаточно товара на складе.\n\n" +
                $"Доступно: {available}\n" +
                $"Запрошено: {quantity}");
    }

    /// <summary>
    /// An order that is missing or has no warehouse throws instead of returning a default, since
    /// stock cannot be checked without a warehouse.
    /// </summary>
    private static async Task<int> GetOrderWarehouseIdAsync(int orderId)
    {
        var table = await Db.QueryAsync(
            """
                select warehouse_id
                from syvivel.orders
                where order_id = @order_id;
                """,
            p => p.AddWithValue("order_id", orderId));

        if (table.Rows.Count == 0 || table.Rows[0]["warehouse_id"] == DBNull.Value)
            throw new UserFriendlyException(
                "У выбранного заказа не указан склад. Откройте заказ и выберите склад.");

        return Convert.ToInt32(table.Rows[0]["warehouse_id"]);
    }

    /// <summary>
    /// A missing inventory row or a null quantity reads as 0 available.
    /// </summary>
    private static async Task<int> GetAvailableQuantityAsync(int warehouseId, int productId)
    {
        var table = await Db.QueryAsync(
            """
                select quantity
                from syvivel.inventory
                where warehouse_id = @warehouse_id
                  and product_id = @product_id;
                """,
            p =>
            {
                p.AddWithValue("warehouse_id", warehouseId);
                p.AddWithValue("product_id", productId);
            });

        if (table.Rows.Count == 0 || table.Rows[0]["quantity"] == DBNull.Value)
            return 0;

        return Convert.ToInt32(table.Rows[0]["quantity"]);
    }

    /// <summary>
    /// Binds one parameter per field under its column name. A key absent from the dictionary and a
    /// null value both become DBNull, so the column is set to SQL null.
    /// </summary>
    private static void AddParameters(
        NpgsqlParameterCollection parameters,
        IEnumerable<FieldDefinition> fields,
        Dictionary<string, object?> values)
    {
        foreach (var field in fields)
        {
            var value = values.TryGetValue(field.ColumnName, out var v)
                ? v
                : null;

            parameters.AddWithValue(field.ColumnName, value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Hashes the password inside PostgreSQL with pgcrypto's crypt and a fresh bcrypt salt from
    /// gen_salt('bf'), so the plain text travels only as a parameter. The role is cast to the
    /// app_role enum type.
    /// </summary>
    private static async Task InsertUserAsync(Dictionary<string, object?> values)
    {
        await Db.ExecuteAsync(
            """
                insert into syvivel.app_users (login, password_hash, role, is_active, employee_id, customer_id)
                values (@login, public.crypt(@password, public.gen_salt('bf')), @role::syvivel.app_role, @is_active, @employee_id, @customer_id);
                """,
            p =>
            {
                p.AddWithValue("login", values["login"] ?? DBNull.Value);
                p.AddWithValue("password", values["password"] ?? DBNull.Value);
                p.AddWithValue("role", values["role"] ?? DBNull.Value);
                // A null active flag is stored as true, not null.
                p.AddWithValue("is_active", values["is_active"] ?? true);
                p.AddWithValue("employee_id", values["employee_id"] ?? DBNull.Value);
                p.AddWithValue("customer_id", values["customer_id"] ?? DBNull.Value);
            });
    }

    /// <summary>
    /// A blank or missing password keeps the stored hash, because the statement without
    /// password_hash is chosen. Otherwise a new bcrypt hash replaces the old one.
    /// </summary>
    private static async Task UpdateUserAsync(int id, Dictionary<string, object?> values)
    {
        var password = Convert.ToString(values.TryGetValue("password", out var value) ? value : null) ?? string.Empty;

        var sql = string.IsNullOrWhiteSpace(password)
            ? """
                update syvivel.app_users
                set login = @login,
                    role = @role::syvivel.app_role,
                    is_active = @is_active,
                    employee_id = @employee_id,
                    customer_id = @customer_id
                where user_id = @id;
                """
            : """
                update syvivel.app_users
                set login = @login,
                    password_hash = public.crypt(@password, public.gen_salt('bf')),
                    role = @role::syvivel.app_role,
                    is_active = @is_active,
                    employee_id = @employee_id,
                    customer_id = @customer_id
                where user_id = @id;
                """;

        await Db.ExecuteAsync(
            sql,
            p =>
            {
                p.AddWithValue("id", id);
                p.AddWithValue("login", values["login"] ?? DBNull.Value);
                p.AddWithValue("role", values["role"] ?? DBNull.Value);
                p.AddWithValue("is_active", values["is_active"] ?? true);
                p.AddWithValue("employee_id", values["employee_id"] ?? DBNull.Value);
                p.AddWithValue("customer_id", values["customer_id"] ?? DBNull.Value);

                // The password parameter is bound only when the chosen statement references it.
                if (!string.IsNullOrWhiteSpace(password))
                    p.AddWithValue("password", password);
            });
    }
}
