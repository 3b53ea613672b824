/*
 * Builds the set of table descriptions the application works with: for each database table, the
 * select query, its sort order, the editable fields with their validation limits, the column
 * headers and the hidden columns. CreateTables picks the set from the session: administrators get
 * every table, and other users get four tables restricted to their own customer record. The
 * restriction is a where clause holding the session's customer id, written straight into the query
 * text. FieldDefinition and TableDefinition are plain init-only holders that carry these
 * descriptions to the rest of the program.
 */
using ComputerSalesApp.Models;

namespace ComputerSalesApp.Data;

internal static class TableCatalog
{
    /// <summary>
    /// The schema name is read anew each time a definition is built and written into its SQL
    /// strings, so definitions built earlier keep whatever schema was set at that moment.
    /// </summary>
    private static string S => ConnectionSettings.Schema;

    /// <summary>
    /// Each call builds fresh definition objects, and the list order is the order the tables are
    /// returned in. A non-admin gets four entries (profile, products, own orders, own order items);
    /// an admin gets ten.
    /// </summary>
    public static List<TableDefinition> CreateTables(UserSession session)
    {
        if (!session.IsAdmin)
            return [CustomerProfile(session), Products(), Orders(session), OrderItems(session)];

        return
        [
            Warehouses(), Employees(), Customers(), AppUsers(), EmployeeWarehouses(),
            Products(), Inventory(), Orders(session), OrderItems(session), AuditLog()
        ];
    }

    /// <summary>
    /// Warehouse rows. Capacity has a lower bound of 0 and no upper bound.
    /// </summary>
    private static TableDefinition Warehouses() => new()
    {
        TableName = "warehouses", DisplayName = "Склады", IdColumn = "warehouse_id",
        SelectSql = $@"
select warehouse_id, warehouse_number, address, capacity
from {S}.warehouses",
        OrderBy = "warehouse_number",
        Fields =
        [
            new() { ColumnName = "warehouse_number", Header = "Номер склада", Kind = FieldKind.Text, Required = true, MaxLength = 30 },
            new() { ColumnName = "address", Header = "Адрес", Kind = FieldKind.Text, Required = true },
            new() { ColumnName = "capacity", Header = "Вместимость", Kind = FieldKind.Integer, Required = true, MinValue = 0 }
        ],
        Headers = new() { ["warehouse_number"] = "Номер склада", ["address"] = "Адрес", ["capacity"] = "Вместимость" },
        HiddenColumns = ["warehouse_id"]
    };

    /// <summary>
    /// Employee rows. Only middle_name may be null; every other field is required, and text fields
    /// are limited to 80 or 100 characters.
    /// </summary>
    private static TableDefinition Employees() => new()
    {
        TableName = "employees", DisplayName = "Сотрудники", IdColumn = "employee_id",
        SelectSql = $@"
select employee_id, last_name, first_name, middle_name, position_name, birth_date
from {S}.employees",
        OrderBy = "last_name, first_name",
        Fields =
        [
            new() { ColumnName="last_name", Header="Фамилия", Kind=FieldKind.Text, Required=true, MaxLength=80 },
            new() { ColumnName="first_name", Header="Имя", Kind=FieldKind.Text, Required=true, MaxLength=80 },
            new() { ColumnName="middle_name", Header="Отчество", Kind=FieldKind.Text, MaxLength=80, Nullable=true },
            new() { ColumnName="position_name", Header="Должность", Kind=FieldKind.Text, Required=true, MaxLength=100 },
            new() { ColumnName="birth_date", Header="Дата рождения", Kind=FieldKind.Date, Required=true }
        ],
        Headers = new() { ["last_name"] = "Фамилия", ["first_name"] = "Имя", ["middle_name"] = "Отчество", ["position_name"] = "Должность", ["birth_date"] = "Дата рождения" },
        HiddenColumns = ["employee_id"]
    };

    /// <summary>
    /// User accounts, marked AdminOnly. Left joins keep accounts that have no linked employee or
    /// customer. concat_ws skips null parts, so a missing middle name leaves no extra space, and
    /// with no linked person the name is an empty string. The password field is editable but the
    /// query never selects it, so it has no value in the query output. The role is cast to text so
    /// it reads as a plain string, one of the two Items values.
    /// </summary>
    private static TableDefinition AppUsers() => new()
    {
        TableName = "app_users", DisplayName = "Пользователи", IdColumn = "user_id", AdminOnly = true,
        SelectSql = $@"
select
    au.user_id,
    au.login,
    au.role::text as role,
    au.is_active,
    au.employee_id,
    concat_ws(' ', e.last_name, e.first_name, e.middle_name) as employee_name,
    au.customer_id,
    concat_ws(' ', c.last_name, c.first_name, c.middle_name) as customer_name
from {S}.app_users au
left join {S}.employees e on e.employee_id = au.employee_id
left join {S}.customers c on c.customer_id = au.customer_id",
        OrderBy = "login",
        Fields =
        [
            new() { ColumnName="login", Header="Логин", Kind=FieldKind.Text, Required=true, MaxLength=80 },
            new() { ColumnName="password", Header="Пароль", Kind=FieldKind.Password, Required=true, MaxLength=100 },
            new() { ColumnName="role", Header="Роль", Kind=FieldKind.Role, Required=true, Items=["admin","user"] },
            new() { ColumnName="is_active", Header="Активен", Kind=FieldKind.Boolean, Required=true },
            new() { ColumnName="employee_id", Header="Сотрудник", Kind=FieldKind.Combo, Nullable=true, DisplayColumnName="employee_name", ReferenceSql = $"select employee_id as id, concat_ws(' ', last_name, first_name, middle_name) as text from {S}.employees order by text" },
            new() { ColumnName="customer_id", Header="Покупатель", Kind=FieldKind.Combo, Nullable=true, DisplayColumnName="customer_name", ReferenceSql = $"select customer_id as id, concat_ws(' ', last_name, first_name, middle_name) as text from {S}.customers order by text" }
        ],
        Headers = new() { ["login"] = "Логин", ["role"] = "Роль", ["is_active"] = "Активен", ["employee_name"] = "Сотрудник", ["customer_name"] = "Покупатель" },
        HiddenColumns = ["user_id", "employee_id", "customer_id"]
    };

    /// <summary>
    /// Assignments of employees to warehouses. Inner joins mean an assignment only appears when
    /// both the employee and the warehouse rows exist. OrderBy uses the aliases employee_name and
    /// warehouse_name, which exist only in the select output and not in the base tables.
    /// </summary>
    private static TableDefinition EmployeeWarehouses() => new()
    {
        TableName = "employee_warehouses", DisplayName = "Сотрудники на складах", IdColumn = "employee_warehouse_id",
        SelectSql = $@"
select
    ew.employee_warehouse_id,
    ew.employee_id,
    concat_ws(' ', e.last_name, e.first_name, e.middle_name) as employee_name,
    ew.warehouse_id,
    w.warehouse_number || ' — ' || w.address as warehouse_name,
    ew.start_date
from {S}.employee_warehouses ew
join {S}.employees e on e.employee_id = ew.employee_id
join {S}.warehouses w on w.warehouse_id = ew.warehouse_id",
        OrderBy = "employee_name, warehouse_name",
        Fields =
        [
            new() { ColumnName="employee_id", Header="Сотрудник", Kind=FieldKind.Combo, Required=true, DisplayColumnName="employee_name", ReferenceSql = $"select employee_id as id, concat_ws(' ', last_name, first_name, middle_name) as text from {S}.employees order by text" },
            new() { ColumnName="warehouse_id", Header="Склад", Kind=FieldKind.Combo, Required=true, DisplayColumnName="warehouse_name", ReferenceSql = $"select warehouse_id as id, warehouse_number || ' — ' || address as text from {S}.warehouses order by text" },
            new() { ColumnName="start_date", Header="Дата начала работы", Kind=FieldKind.Date, Required=true }
        ],
        Headers = new() { ["employee_name"] = "Сотрудник", ["warehouse_name"] = "Склад", ["start_date"] = "Дата начала работы" },
        HiddenColumns = ["employee_warehouse_id", "employee_id", "warehouse_id"]
    };

    /// <summary>
    /// Admin view of all customers: a null id adds no where clause.
    /// </summary>
    private static TableDefinition Customers() => CustomerBase("Покупатели", null);

    /// <summary>
    /// Customer view of their own record. A session with no CustomerId still gets a where clause,
    /// on -1, which matches no row unless a customer has id -1, rather than falling back to the
    /// whole table.
    /// </summary>
    private static TableDefinition CustomerProfile(UserSession session) => CustomerBase("Мои данные", session.CustomerId ?? -1);

    /// <summary>
    /// Shared builder for both customer views, which differ only in title and filter. Every field
    /// except the two name fields may be null.
    /// </summary>
    private static TableDefinition CustomerBase(string displayName, int? customerId)
    {
        // The leading newline puts the clause on its own line after the from clause. For example,
        // an id of 7 appends "where customer_id = 7", and null appends nothing.
        var where = customerId.HasValue ? $"\nwhere customer_id = {customerId.Value}" : string.Empty;
        return new TableDefinition
        {
            TableName = "customers", DisplayName = displayName, IdColumn = "customer_id",
            SelectSql = $@"
select customer_id, last_name, first_name, middle_name, address, phone
from {S}.customers{where}",
            OrderBy = "last_name, first_name",
            Fields =
            [
                new() { ColumnName="last_name", Header="Фамилия", Kind=FieldKind.Text, Required=true, MaxLength=80 },
                new() { ColumnName="first_name", Header="Имя", Kind=FieldKind.Text, Required=true, MaxLength=80 },
                new() { ColumnName="middle_name", Header="Отчество", Kind=FieldKind.Text, MaxLength=80, Nullable=true },
                new() { ColumnName="address", Header="Адрес", Kind=FieldKind.Text, Nullable=true },
                new() { ColumnName="phone", Header="Телефон", Kind=FieldKind.Text, MaxLength=20, Nullable=true }
            ],
            Headers = new() { ["last_name"] = "Фамилия", ["first_name"] = "Имя", ["middle_name"] = "Отчество", ["address"] = "Адрес", ["phone"] = "Телефон" },
            HiddenColumns = ["customer_id"]
        };
    }

    /// <summary>
    /// Product catalogue, the same for admins and non-admins. The price is decimal and at least 0.
    /// </summary>
    private static TableDefinition Products() => new()
    {
        TableName = "products", DisplayName = "Товары", IdColumn = "product_id",
        SelectSql = $@"
select product_id, product_name, manufacturer, characteristics, price
from {S}.products",
        OrderBy = "product_name",
        Fields =
        [
            new() { ColumnName="product_name", Header="Наименование", Kind=FieldKind.Text, Required=true, MaxLength=150 },
            new() { ColumnName="manufacturer", Header="Изготовитель", Kind=FieldKind.Text, Required=true, MaxLength=120 },
            new() { ColumnName="characteristics", Header="Характеристики", Kind=FieldKind.Text, Nullable=true },
            new() { ColumnName="price", Header="Цена", Kind=FieldKind.Decimal, Required=true, MinValue=0 }
        ],
        Headers = new() { ["product_name"] = "Наименование", ["manufacturer"] = "Изготовитель", ["characteristics"] = "Характеристики", ["price"] = "Цена" },
        HiddenColumns = ["product_id"]
    };

    /// <summary>
    /// Stock levels per warehouse and product. The display names join number/address and
    /// name/manufacturer with a dash, matching the text its combo queries return. Quantity may be 0
    /// here, while order items require at least 1.
    /// </summary>
    private static TableDefinition Inventory() => new()
    {
        TableName = "inventory", DisplayName = "Остатки на складах", IdColumn = "inventory_id",
        SelectSql = $@"
select
    i.inventory_id,
    i.warehouse_id,
    w.warehouse_number || ' — ' || w.address as warehouse_name,
    i.product_id,
    p.product_name || ' — ' || p.manufacturer as product_name,
    i.quantity
from {S}.inventory i
join {S}.warehouses w on w.warehouse_id = i.warehouse_id
join {S}.products p on p.product_id = i.product_id",
        OrderBy = "warehouse_name, product_name",
        Fields =
        [
            new() { ColumnName="warehouse_id", Header="Склад", Kind=FieldKind.Combo, Required=true, DisplayColumnName="warehouse_name", ReferenceSql = $"select warehouse_id as id, warehouse_number || ' — ' || address as text from {S}.warehouses order by text" },
            new() { ColumnName="product_id", Header="Товар", Kind=FieldKind.Combo, Required=true, DisplayColumnName="product_name", ReferenceSql = $"select product_id as id, product_name || ' — ' || manufacturer as text from {S}.products order by text" },
            new() { ColumnName="quantity", Header="Количество", Kind=FieldKind.Integer, Required=true, MinValue=0 }
        ],
        Headers = new() { ["warehouse_name"] = "Склад", ["product_name"] = "Товар", ["quantity"] = "Количество" },
        HiddenColumns = ["inventory_id", "warehouse_id", "product_id"]
    };

    /// <summary>
    /// Orders with a computed total. The title and the filter depend on whether the session is an
    /// admin.
    /// </summary>
    private static TableDefinition Orders(UserSession session)
    {
        // Non-admins only see orders whose customer_id equals their own id, or -1 when none is
        // set. The clause is placed after the last join and before group by, so it filters rows
        // before they are summed.
        var where = session.IsAdmin ? string.Empty : $"\nwhere o.customer_id = {session.CustomerId ?? -1}";
        return new TableDefinition
        {
            TableName = "orders",
            DisplayName = session.IsAdmin ? "Заказы" : "Мои заказы",
            IdColumn = "order_id",
            SelectSql = $@"
select
    o.order_id,
    o.customer_id,
    concat_ws(' ', c.last_name, c.first_name, c.middle_name) as customer_name,
    o.employee_id,
    concat_ws(' ', e.last_name, e.first_name, e.middle_name) as employee_name,
    o.warehouse_id,
    w.warehouse_number || ' — ' || w.address as warehouse_name,
    o.order_date,
    o.status,
    coalesce(sum(oi.quantity * oi.unit_price), 0)::numeric(12,2) as order_total
from {S}.orders o
join {S}.customers c on c.customer_id = o.customer_id
join {S}.employees e on e.employee_id = o.employee_id
join {S}.warehouses w on w.warehouse_id = o.warehouse_id
left join {S}.order_items oi on oi.order_id = o.order_id{where}
group by
    o.order_id,
    o.customer_id,
    c.last_name, c.first_name, c.middle_name,
    o.employee_id,
    e.last_name, e.first_name, e.middle_name,
    o.warehouse_id,
    w.warehouse_number, w.address,
    o.order_date,
    o.status",
            OrderBy = "order_date desc, order_id desc",
            Fields =
            [
                new() { ColumnName="customer_id", Header="Покупатель", Kind=FieldKind.Combo, Required=true, DisplayColumnName="customer_name", ReferenceSql = $"select customer_id as id, concat_ws(' ', last_name, first_name, middle_name) as text from {S}.customers order by text" },
                new() { ColumnName="employee_id", Header="Сотрудник", Kind=FieldKind.Combo, Required=true, DisplayColumnName="employee_name", ReferenceSql = $"select employee_id as id, concat_ws(' ', last_name, first_name, middle_name) as text from {S}.employees order by text" },
                new() { ColumnName="warehouse_id", Header="Склад", Kind=FieldKind.Combo, Required=true, DisplayColumnName="warehouse_name", ReferenceSql = $"select warehouse_id as id, warehouse_number || ' — ' || address as text from {S}.warehouses order by text" },
                new() { ColumnName="order_date", Header="Дата заказа", Kind=FieldKind.Date, Required=true },
                new() { ColumnName="status", Header="Статус", Kind=FieldKind.Status, Required=true, Items=["создан","в работе","выполнен","отменён"] }
            ],
            Headers = new() { ["customer_name"] = "Покупатель", ["employee_name"] = "Сотрудник", ["warehouse_name"] = "Склад", ["order_date"] = "Дата заказа", ["status"] = "Статус", ["order_total"] = "Итоговая стоимость" },
            HiddenColumns = ["order_id", "customer_id", "employee_id", "warehouse_id"]
        };
    }

    /// <summary>
    /// Order lines, with a per-line total. Non-admins are filtered through the joined order's
    /// customer_id, because order_items has no customer column of its own.
    /// </summary>
    private static TableDefinition OrderItems(UserSession session)
    {
        // Same filter rule as Orders: on the session's customer id, or -1 when none is set. It is
        // appended after the last join.
        var where = session.IsAdmin ? string.Empty : $"\nwhere o.customer_id = {session.CustomerId ?? -1}";
        return new TableDefinition
        {
            TableName = "order_items",
            DisplayName = session.IsAdmin ? "Товары в заказе" : "Товары в моих заказах",
            IdColumn = "order_item_id",
            SelectSql = $@"
select
    oi.order_item_id,
    oi.order_id,
    'Заказ №' || oi.order_id || ' от ' || to_char(o.order_date, 'DD.MM.YYYY') || ', склад ' || w.warehouse_number as order_name,
    oi.product_id,
    p.product_name || ' — ' || p.manufacturer as product_name,
    oi.quantity,
    oi.unit_price,
    oi.quantity * oi.unit_price as item_total
from {S}.order_items oi
join {S}.orders o on o.order_id = oi.order_id
join {S}.warehouses w on w.warehouse_id = o.warehouse_id
join {S}.products p on p.product_id = oi.product_id{where}",
            OrderBy = "order_id desc, product_name",
            Fields =
            [
                new() { ColumnName="order_id", Header="Заказ", Kind=FieldKind.Combo, Required=true, DisplayColumnName="order_name", ReferenceSql = $"select o.order_id as id, 'Заказ №' || o.order_id || ' от ' || to_char(o.order_date, 'DD.MM.YYYY') || ', склад ' || w.warehouse_number as text from {S}.orders o join {S}.warehouses w on w.warehouse_id = o.warehouse_id order by o.order_id desc" },
                new() { ColumnName="product_id", Header="Товар", Kind=FieldKind.Combo, Required=true, DisplayColumnName="product_name", ReferenceSql = $"select product_id as id, product_name || ' — ' || manufacturer as text from {S}.products order by text" },
                new() { ColumnName="quantity", Header="Количество", Kind=FieldKind.Integer, Required=true, MinValue=1 },
                new() { ColumnName="unit_price", Header="Цена за единицу", Kind=FieldKind.Decimal, Required=true, MinValue=0 }
            ],
            Headers = new() { ["order_name"] = "Заказ", ["product_name"] = "Товар", ["quantity"] = "Количество", ["unit_price"] = "Цена за единицу", ["item_total"] = "Сумма" },
            HiddenColumns = ["order_item_id", "order_id", "product_id"]
        };
    }

    /// <summary>
    /// Change history, both AdminOnly and ReadOnly, with an empty Fields list so no column is
    /// editable. old_data and new_data are cast to text so they read as plain strings. The newest
    /// entries come first, with audit_id breaking ties on the same timestamp.
    /// </summary>
    private static TableDefinition AuditLog() => new()
    {
        TableName = "audit_log", DisplayName = "Аудит действий", IdColumn = "audit_id", AdminOnly = true, ReadOnly = true,
        SelectSql = $@"
select
    audit_id,
    changed_at,
    db_user,
    table_name,
    operation,
    record_id,
    old_data::text as old_data,
    new_data::text as new_data
from {S}.audit_log",
        OrderBy = "changed_at desc, audit_id desc",
        Fields = [],
        Headers = new()
        {
            ["changed_at"] = "Дата и время", ["db_user"] = "Пользователь БД", ["table_name"] = "Таблица",
            ["operation"] = "Операция", ["record_id"] = "ID записи", ["old_data"] = "Было", ["new_data"] = "Стало"
        },
        HiddenColumns = ["audit_id"]
    };
}

/// <summary>
/// One editable column. Kind picks the input type; Required, Nullable, MaxLength and
/// MinValue/MaxValue are the limits for that input. MaxLength stays 0 when not set, and MaxValue is
/// not set by any definition in the catalog.
/// </summary>
internal sealed class FieldDefinition
{
    public string ColumnName { get; init; } = string.Empty;
    public string Header { get; init; } = string.Empty;
    public FieldKind Kind { get; init; }
    public bool Required { get; init; }
    public bool Nullable { get; init; }
    public int MaxLength { get; init; }
    public decimal? MinValue { get; init; }
    public decimal? MaxValue { get; init; }
    /// <summary>
    /// For combo fields: ReferenceSql must return columns named id and text, and DisplayColumnName
    /// names the select column that holds the readable value for the stored id.
    /// </summary>
    public string? ReferenceSql { get; init; }
    public string? DisplayColumnName { get; init; }
    /// <summary>
    /// The fixed choices for Role and Status kinds.
    /// </summary>
    public string[]? Items { get; init; }
    public bool IsPassword => Kind == FieldKind.Password;
}

/// <summary>
/// One table as the catalog describes it. Headers are keyed by select output columns (including
/// aliases such as customer_name), while Fields are keyed by stored columns (such as customer_id),
/// so the two key sets differ.
/// </summary>
internal sealed class TableDefinition
{
    public string TableName { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string IdColumn { get; init; } = string.Empty;
    public string SelectSql { get; init; } = string.Empty;
    public string OrderBy { get; init; } = string.Empty;
    public List<FieldDefinition> Fields { get; init; } = [];
    public Dictionary<string, string> Headers { get; init; } = new();
    /// <summary>
    /// Id columns that are selected for lookup and editing but listed as hidden.
    /// </summary>
    public HashSet<string> HiddenColumns { get; init; } = [];
    public bool AdminOnly { get; init; }
    public bool ReadOnly { get; init; }
    /// <summary>
    /// Identifies the accounts table by an exact, case-sensitive comparison of TableName.
    /// </summary>
    public bool IsUsersTable => TableName == "app_users";
    /// <summary>
    /// Any text rendering of a definition shows its DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
