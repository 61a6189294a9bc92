namespace SelvaNor;

// The .NET Windows Forms build generates this class; net48 has no generator for it.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
