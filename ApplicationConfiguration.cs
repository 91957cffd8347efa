namespace IxsaVex;

/// <summary>
/// The start-up configuration that .NET 6 and later generate; net48 gets it written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
