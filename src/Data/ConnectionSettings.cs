namespace ComputerSalesApp.Data;

internal static class ConnectionSettings
{
    public const string Schema = "sales_user";

    public const string ConnectionString =
        "Host=db.example;" +
        "Port=5432;" +
        "Database=dbwork;" +
        "Username=sales_user;" +
        "Password=CHANGE_ME;" +
        "Search Path=sales_user,public;" +
        "Pooling=true;" +
        "Timeout=15;" +
        "Command Timeout=30;" +
        "Include Error Detail=true";

    public static string FullName(string objectName) => $"{Schema}.{objectName}";
}
