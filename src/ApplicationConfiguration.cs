namespace ComputerSalesApp;

// net48 generates no ApplicationConfiguration; these are the settings it would hold.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
