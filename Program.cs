/*
 * Starts the app once per session, requiring administrator rights unless --ui-test is passed, then
 * loads and validates the catalog before running MainForm; any startup failure ends in one generic
 * message.
 */
using System.Security.Principal;
using System.Text.Json;

namespace IxsaVex;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        bool uiTest = args.Contains("--ui-test");
        // The Local\ prefix scopes the mutex to the current session, so a second launch there gets
        // created as false and exits.
        using var instance = new Mutex(true, @"Local\BelnoTra", out bool created);
        if (!created) { MessageBox.Show("BelnoTra is already running."); return; }
        if (!uiTest && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { MessageBox.Show("Launch BelnoTra as administrator."); return; }
        try
        {
            Directory.CreateDirectory(Engine.DataRoot);
            string sidecar=Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "ixsavex-catalog-v1.2.json");
            // A sidecar file, when present, replaces the embedded catalog entirely rather than
            // being merged with it.
            var catalog=JsonSerializer.Deserialize<Catalog>(File.Exists(sidecar)?File.ReadAllText(sidecar):Engine.Resource("catalog.json"),Storage.Json)!;
            catalog.Validate();
            Application.Run(new MainForm(catalog, uiTest));
        }
        catch
        {
            // Never expose local filesystem details or exception text to an installer user.
            MessageBox.Show("BelnoTra could not start. Check ixsavex-catalog-v1.2.json and that your local app-data folder is writable.", "BelnoTra");
        }
    }
}
