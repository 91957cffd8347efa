/*
 * Runs MainForm end to end on the test thread, each test over its own data folder. A test builds a
 * form over a small catalog, drives InstallChecked while pumping messages, and then reads the list
 * columns, the log and the journal file. PATH and XDG_DATA_HOME are process-wide, which is why the
 * assembly attribute turns off parallel runs.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IxsaVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs as the program joins them: the embedded catalog, and the window over a data folder of
/// each test's own (Mono places LocalApplicationData under XDG_DATA_HOME).
/// </summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor, so the folder exists before XDG_DATA_HOME
    /// points at it. Dispose removes it and everything in it.
    /// </summary>
    readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ixsavex-" + Guid.NewGuid().ToString("N"))).FullName;

    public WindowTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

    public void Dispose() => Directory.Delete(data, true);

    /// <summary>
    /// The catalog never passes through Validate, which lets a test use plain-HTTP loopback URLs.
    /// Passing false leaves the Install button enabled.
    /// </summary>
    static MainForm Open(params Package[] packages) => new(new Catalog(1, packages.ToList(), "https://example.com/office", "office-iso-id", ""), false);

    /// <summary>
    /// Pumps the window's messages on this thread, as Application.Run does, until the run ends.
    /// </summary>
    static void Pump(Task task)
    {
        while (!task.IsCompleted) Application.DoEvents();
        // GetResult rethrows the run's own exception instead of an AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Column 1 holds the stage and column 2 the details.
    /// </summary>
    static string[] Column(MainForm form, int column) => form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();

    [Fact]
    public void EmbeddedCatalogLoadsAndValidates()
    {
        var catalog = JsonSerializer.Deserialize<Catalog>(Engine.Resource("catalog.json"), Storage.Json)!;
        catalog.Validate();
        // These are exactly the kinds Engine.Install switches on, and the two sidekick kinds reach
        // its default branch. The embedded catalog must use every one.
        Assert.Equal(new[] { "diskgenius", "exe", "office", "package-manager", "sidekick-generic", "sidekick-managed", "winget", "wsl" }, catalog.Packages.Select(p => p.Kind).Distinct().OrderBy(k => k));
    }

    [Fact]
    public void WindowShowsTheJournalWithRunningAsInterrupted()
    {
        // Only "a" and "b" are journaled.
        Storage.Write(Path.Combine(Engine.DataRoot, "journal.json"), new[] { new JournalEntry("a", Stage.Complete, "Done.", 0), new JournalEntry("b", Stage.Running, "Downloading", null) });
        using var form = Open(new("a", "A", "G", "wsl"), new("b", "B", "G", "wsl"), new("c", "C", "H", "wsl", Note: "Later"));
        // "b", saved as Running, is shown as Interrupted with its message kept. "c" is missing
        // from the journal, so it falls back to Ready and its Note.
        Assert.Equal(new[] { "Complete", "Interrupted", "Ready" }, Column(form, 1));
        Assert.Equal(new[] { "Done.", "Downloading", "Later" }, Column(form, 2));
        // Groups appear in the order their first item does.
        Assert.Equal(new[] { "G", "H" }, form.Controls.OfType<ListView>().Single().Groups.Cast<ListViewGroup>().Select(g => g.Header));
    }

    [Fact]
    public void InstallRunsCheckedItemsAndJournalsTheirExitCodes()
    {
        // A wsl that fails with 7 stands first on PATH, before the repository's stand-ins.
        File.WriteAllText(Path.Combine(data, "wsl"), "#!/bin/sh\nexit 7\n");
        // The script needs the execute bit before the process start can run it.
        Process.Start("chmod", "+x " + Path.Combine(data, "wsl")).WaitForExit();
        // The search order is this test's folder, then the repository's stubs folder next to the
        // test binaries, then the inherited PATH.
        Environment.SetEnvironmentVariable("PATH", data + ":" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The browser's name matches the key pattern, so the log must be redacted. "skip" is left
        // unchecked and must stay untouched.
        using var form = Open(new("browser", "Browser ABCDE-12345-FGHIJ-67890-KLMNO", "G", "winget", PackageId: "Vendor.Browser", Selected: true), new("linux", "Linux", "G", "wsl", Selected: true), new("skip", "Skip", "G", "wsl"));
        Pump(form.InstallChecked());
        // Exit 0 gives Complete and wsl's exit 7 gives Warning.
        Assert.Equal(new[] { "Complete", "Warning", "Ready" }, Column(form, 1));
        var journal = Storage.Read<List<JournalEntry>>(Path.Combine(Engine.DataRoot, "journal.json"))!;
        // The journal keeps the order in which the constructor first displayed the items. "skip"
        // was never run, so its ExitCode stays null.
        Assert.Equal(new int?[] { 0, 7, null }, journal.Select(e => e.ExitCode));
        string log = form.Controls.OfType<TextBox>().Single().Text;
        Assert.Contains("Linux: Warning. Installer returned 0x00000007.", log);
        Assert.Contains("Browser [REDACTED]: Complete.", log);
    }

    [Fact]
    public void TwoSidekickItemsAreRefusedAndNothingRuns()
    {
        // Both items are checked and both are Sidekick kinds, so HasConflict must refuse the run.
        using var form = Open(new("managed", "M", "G", "sidekick-managed", Selected: true), new("generic", "N", "G", "sidekick-generic", Selected: true));
        var shown = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Every 100 ms the timer closes any other open form, the MessageBox, and records its
        // caption, so the modal call returns.
        timer.Tick += (_, _) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { shown.Add(box.Text); box.Close(); } };
        timer.Start();
        Pump(form.InstallChecked());
        Assert.Equal(new[] { "BelnoTra" }, shown);
        Assert.Equal(new[] { "Ready", "Ready" }, Column(form, 1));
        // The refusal returns before any Record, and only Record writes the journal file.
        Assert.False(File.Exists(Path.Combine(Engine.DataRoot, "journal.json")));
    }

    [Fact]
    public void DownloadWithAnotherHashOrNoSignerEndsInVerification()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Binding port 0 finds a free port, which is then released for HttpListener to take.
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            // The server serves exactly two requests, one for each checked item.
            for (int served = 0; served < 2; served++)
            {
                var context = await server.GetContextAsync();
                byte[] body = { 0x4D, 0x5A, 1, 2, 3 };
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        // One item pins another hash; the other names a publisher, and the file is not signed.
        var pinned = new Package("tool", "Tool", "G", "exe", Url: $"http://127.0.0.1:{port}/setup.exe", Sha256: new string('0', 64), Arguments: new[] { "/S" }, Selected: true);
        // CreateFromSignedFile throws on an unsigned file, and Signed turns that into false.
        using var form = Open(pinned, pinned with { Id = "signed", Sha256 = "", Publishers = new[] { "Vendor" } });
        Pump(form.InstallChecked());
        Assert.Equal(new[] { "Verification", "Verification" }, Column(form, 1));
        // A file that fails verification stays in Downloads with all five bytes. It is only kept
        // from running.
        Assert.Equal(5, new FileInfo(Path.Combine(Engine.DataRoot, "Downloads", "tool.exe")).Length);
    }
}
