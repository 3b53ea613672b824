/*
 * Supplies the PostgreSQL connection string and the schema name used to qualify database object
 * names.
 */
namespace ComputerSalesApp.Data;

internal static class ConnectionSettings
{
    public const string Schema = "syvivel";

    public const string ConnectionString =
        "Host=localhost;" +
        "Port=5432;" +
        "Database=dbwork;" +
        "Username=sales_user;" +
        "Password=CHANGE_ME;" +
        "Search Path=syvivel,public;" +
        "Pooling=true;" +
        "Timeout=15;" +
        "Command Timeout=30;" +
        "Include Error Detail=true";

    /// <summary>
    /// Prefixes a name with the schema, so "orders" becomes "syvivel.orders"; the name is neither
    /// quoted nor checked.
    /// </summary>
    public static string FullName(string objectName) => $"{Schema}.{objectName}";
}
