namespace IxsaVex;

/// <summary>
/// The one window: the catalog's items grouped in a checked list with their stage and details, an
/// install button and a log. Its placement and the install journal persist under DataRoot, so a
/// run cut short shows as interrupted at the next start.
/// </summary>
public sealed class MainForm : Form
{
    readonly Catalog catalog;
    readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
    readonly TextBox log = new() { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    readonly Button install = new() { Dock = DockStyle.Bottom, Height = 34, Text = "Install" };
    readonly Dictionary<string, JournalEntry> journal = [];
    static string WindowFile => Path.Combine(Engine.DataRoot, "window.json");
    static string JournalFile => Path.Combine(Engine.DataRoot, "journal.json");

    public MainForm(Catalog catalog, bool uiTest)
    {
        this.catalog = catalog;
        Text = "BelnoTra";
        MinimumSize = Size = new Size(820, 620);
        list.Columns.Add("Application", 250);
        list.Columns.Add("Status", 110);
        list.Columns.Add("Details", 420);
        var saved = Storage.Read<List<JournalEntry>>(JournalFile) ?? [];
        foreach (var p in catalog.Packages)
        {
            var group = list.Groups.Cast<ListViewGroup>().FirstOrDefault(g => g.Header == p.Group) ?? list.Groups.Add(p.Group, p.Group);
            list.Items.Add(new ListViewItem([p.Name, "", ""], group) { Checked = p.Selected, Tag = p });
            // An entry left Running or Queued belongs to a run that never finished.
            var entry = saved.FirstOrDefault(e => e.Id == p.Id) ?? new(p.Id, Stage.Ready, p.Note, null);
            Display(list.Items[list.Items.Count - 1], entry.Stage is Stage.Running or Stage.Queued ? entry with { Stage = Stage.Interrupted } : entry);
        }
        install.Enabled = !uiTest;
        install.Click += async (_, _) => await InstallChecked();
        Controls.AddRange([list, log, install]);
    }

    void Display(ListViewItem item, JournalEntry entry)
    {
        journal[entry.Id] = entry;
        item.SubItems[1].Text = entry.Stage.ToString();
        item.SubItems[2].Text = entry.Message;
    }

    void Log(string line) => log.AppendText(Privacy.Redact(line) + Environment.NewLine);

    /// <summary>
    /// Installs the checked items in list order, one at a time, journaling every change of stage.
    /// </summary>
    internal async Task InstallChecked()
    {
        var items = list.Items.Cast<ListViewItem>().Where(i => i.Checked).ToList();
        if (SidekickDeployment.HasConflict(items.Select(i => (Package)i.Tag))) { MessageBox.Show(this, "Select only one Sidekick package.", "BelnoTra"); return; }
        install.Enabled = false;
        bool reboot = false;
        foreach (var item in items) Record(item, new Outcome(Stage.Queued, ""));
        foreach (var item in items)
        {
            var p = (Package)item.Tag;
            Record(item, new Outcome(Stage.Running, ""));
            Outcome outcome;
            try { outcome = await Engine.Install(p, catalog, text => { item.SubItems[2].Text = text; Log($"{p.Name}: {text}"); }); }
            catch (Exception e) { outcome = new(Stage.Failed, e.Message); }
            Record(item, outcome);
            Log($"{p.Name}: {outcome.Stage}. {outcome.Message}");
            reboot |= outcome.Reboot;
        }
        install.Enabled = true;
        if (reboot) MessageBox.Show(this, "Restart Windows to finish the installation.", "BelnoTra");
    }

    void Record(ListViewItem item, Outcome outcome)
    {
        Display(item, new(((Package)item.Tag).Id, outcome.Stage, outcome.Message, outcome.ExitCode));
        Storage.Write(JournalFile, journal.Values.ToList());
    }

    /// <summary>
    /// The last placement, kept on the working area of the screen that holds it.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Storage.Read<WindowPlacement>(WindowFile) is not { } saved) return;
        var area = Screen.FromRectangle(new Rectangle(saved.X, saved.Y, saved.Width, saved.Height)).WorkingArea;
        var placement = Placement.Clamp(saved, new Area(area.X, area.Y, area.Width, area.Height));
        Bounds = new Rectangle(placement.X, placement.Y, placement.Width, placement.Height);
        if (placement.Maximized) WindowState = FormWindowState.Maximized;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Storage.Write(WindowFile, new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized));
        base.OnFormClosing(e);
    }
}
