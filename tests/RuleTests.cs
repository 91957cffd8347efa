/*
 * Checks, with literal inputs and mostly without a window, the rules the installer depends on. It
 * covers which catalogs are refused and with which message, how exit codes become stages, how a
 * download link is picked, how an appended image is found and verified, how a saved placement is
 * kept on screen, and how stored text and deployment files are judged. Only the payload and
 * storage tests touch disk, each under a fresh GUID-named temp path.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using IxsaVex;
using Xunit;

/// <summary>
/// The rules the jobs rest on, one group each.
/// </summary>
public class RuleTests
{
    [Fact]
    public void CatalogValidateRefusesEachKindOfFault()
    {
        // These two items form a valid pair. Each refusal below changes one field of one of them,
        // so the asserted message shows which check fires.
        var winget = new Package("app", "App", "G", "winget", PackageId: "Vendor.App");
        var exe = new Package("tool", "Tool", "G", "exe", Url: "https://example.com/tool.exe", Sha256: new string('a', 64), Arguments: new[] { "/S" });
        // The catalog has schema version 1, an HTTPS Office folder, a Drive ISO ID and an empty
        // ISO hash.
        Catalog With(params Package[] packages) => new(1, packages.ToList(), "https://example.com/office", "office-iso-id", "");
        // The unchanged pair must pass, so any throw below comes from its single change.
        With(winget, exe).Validate();
        // The cases show that IDs are case-sensitive ("App" fails while "app" passes) and that an
        // exe with neither a hash nor publishers is refused.
        var refusals = new (Catalog Catalog, string Message)[]
        {
            (With(winget) with { SchemaVersion = 2 }, "Unsupported catalog."),
            (With(winget, exe with { Id = "app" }), "Duplicate item IDs."),
            (With(winget with { Id = "App" }), "Invalid catalog item."),
            (With(winget with { Kind = "msi" }), "Unknown installation type."),
            (With(winget with { Source = "npm" }), "Invalid package source."),
            (With(exe with { Url = "http://example.com/tool.exe" }), "Installer source requires HTTPS."),
            (With(exe with { DriveFileId = "short" }), "Invalid Drive installer ID."),
            (With(exe with { Sha256 = "" }), "Installer requires a pinned hash or trusted publisher."),
            (With(exe with { Arguments = new[] { "/S\0" } }), "Invalid installer arguments."),
            (With(exe with { Kind = "diskgenius" }), "DiskGenius requires its official download page."),
            (With(winget) with { OfficeIsoFileId = "" }, "Invalid Drive ISO ID."),
            (With(winget) with { OfficeFolderUrl = "http://example.com/office" }, "Office source requires HTTPS."),
        };
        // The message is compared exactly, so rewording a refusal in Validate breaks this test.
        foreach (var (catalog, message) in refusals)
            Assert.Equal(message, Assert.Throws<InvalidDataException>(catalog.Validate).Message);
    }

    [Fact]
    public void ExitCodesInterpretSuccessRestartsAndUnknownCodes()
    {
        Assert.Equal(Stage.Complete, ExitCodes.Interpret(0).Stage);
        // This exit code gives the Reboot stage and also sets the Reboot flag that MainForm
        // gathers for its restart prompt.
        Assert.Equal((Stage.Reboot, true), (ExitCodes.Interpret(3010).Stage, ExitCodes.Interpret(3010).Reboot));
        Assert.Equal(Stage.Current, ExitCodes.Interpret(unchecked((int)0x8A15002B)).Stage);
        // This code gives Attention but still asks for a restart.
        Assert.Equal((Stage.Attention, true), (ExitCodes.Interpret(unchecked((int)0x8A15010A)).Stage, ExitCodes.Interpret(unchecked((int)0x8A15010A)).Reboot));
        // An unknown code becomes Warning and keeps the raw exit code, while the message prints
        // its unsigned form in eight hex digits: -1 becomes 0xFFFFFFFF.
        Assert.Equal(new Outcome(Stage.Warning, "Installer returned 0xFFFFFFFF. Retry or skip; see troubleshooting guide.", -1), ExitCodes.Interpret(-1));
    }

    [Fact]
    public void DiskGeniusUrlTakesTheHighestBuildAndThrowsWithoutOne()
    {
        // 9999999 is lower than 20240101 as a number but higher as text, so the expected pick
        // shows the builds are compared numerically. The relative href is joined to the site root.
        string page = "<a href=\"/dyna_download/?software=DGEngSetup9999999.exe\"></a><a href=\"/dyna_download/?software=DGEngSetup20240101.exe\"></a>";
        Assert.Equal("https://www.diskgenius.com/dyna_download/?software=DGEngSetup20240101.exe", InstallerSources.DiskGeniusUrl(page));
        // A page without a setup link throws. Engine.Install lets this escape, and MainForm
        // records it as Failed.
        Assert.Throws<HttpRequestException>(() => InstallerSources.DiskGeniusUrl("<a href=\"/download.php\"></a>"));
    }

    [Fact]
    public async Task OfflinePayloadFindsItsTrailerAndRefusesAnAlteredImage()
    {
        string folder = Path.Combine(Path.GetTempPath(), "ixsavex-" + Guid.NewGuid().ToString("N")), exe = folder + ".exe";
        byte[] payload = Encoding.ASCII.GetBytes("an Office image"), hash = SHA256.Create().ComputeHash(payload);
        // The file is laid out as three leading bytes, the payload, Marker, the payload length as
        // an 8-byte long, and the 32-byte SHA-256. Inspect must report offset 3 and the uppercase
        // hex hash.
        File.WriteAllBytes(exe, new byte[] { 1, 2, 3 }.Concat(payload).Concat(OfflinePayload.Marker).Concat(BitConverter.GetBytes((long)payload.Length)).Concat(hash).ToArray());
        Assert.Equal(new PayloadInfo(3, payload.Length, BitConverter.ToString(hash).Replace("-", "")), OfflinePayload.Inspect(exe));
        var percents = new List<int>();
        Assert.Equal(payload, File.ReadAllBytes(await OfflinePayload.Extract(exe, folder, percents.Add)));
        // Progress must end at exactly 100.
        Assert.Equal(100, percents.Last());

        byte[] altered = File.ReadAllBytes(exe);
        // Index 3 is the first payload byte, so the stored hash no longer matches.
        altered[3] ^= 1;
        File.WriteAllBytes(exe, altered);
        Directory.Delete(folder, true);
        await Assert.ThrowsAsync<InvalidDataException>(() => OfflinePayload.Extract(exe, folder, _ => { }));
        // The folder was deleted first, so this shows Extract recreates it but leaves no partial
        // image behind.
        Assert.Empty(Directory.GetFiles(folder));
        File.WriteAllBytes(exe, altered.Take(altered.Length - 1).ToArray());
        // Losing one byte breaks the trailer, and Inspect answers null instead of throwing.
        Assert.Null(OfflinePayload.Inspect(exe));
    }

    [Fact]
    public void PlacementClampKeepsTheWindowOnItsScreen()
    {
        // The saved window is at x 3000, 3000 wide. On a 1920×1040 area starting at x 1920 it is
        // narrowed to 1920 and moved to x 1920. Its y of -50 becomes 0, its height of 400 grows to
        // 620, and it stays maximized.
        Assert.Equal(new WindowPlacement(1920, 0, 1920, 620, true), Placement.Clamp(new(3000, -50, 3000, 400, true), new Area(1920, 0, 1920, 1040)));
    }

    [Fact]
    public void StorageRedactsKeysAndReadsADamagedFileAsNothing()
    {
        string path = Path.Combine(Path.GetTempPath(), "ixsavex-" + Guid.NewGuid().ToString("N"), "state.json");
        Storage.Write(path, new JournalEntry("office", Stage.Complete, "Key abcde-12345-FGHIJ-67890-klmno used", 0));
        // Write redacts before saving, so the key never reaches the file.
        Assert.Equal("Key [REDACTED] used", Storage.Read<JournalEntry>(path)!.Message);
        File.WriteAllText(path, "{\"Id\":");
        // Truncated JSON reads as null, which MainForm treats as no saved state.
        Assert.Null(Storage.Read<JournalEntry>(path));
    }

    [Fact]
    public void SidekickDeploymentExpiresAtItsInstantAndAllowsOnePackage()
    {
        var expiry = DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_000);
        string json = "{\"version\":1,\"server\":\"https://remote.example\",\"token\":\"t\",\"expiresAt\":1800000000000}";
        // One millisecond before the instant is accepted and returns it. At the instant itself the
        // file is refused.
        Assert.Equal(expiry, SidekickDeployment.Validate(json, expiry.AddMilliseconds(-1)));
        Assert.Throws<InvalidDataException>(() => SidekickDeployment.Validate(json, expiry));
        // Any other server is refused, even a day early.
        Assert.Throws<InvalidDataException>(() => SidekickDeployment.Validate(json.Replace("remote.example", "other.example"), expiry.AddDays(-1)));
        var managed = new Package("m", "M", "G", "sidekick-managed");
        Assert.False(SidekickDeployment.HasConflict(new[] { managed, new Package("w", "W", "G", "winget") }));
        // Pairing a Sidekick package with a non-Sidekick one is fine. Two Sidekick kinds conflict.
        Assert.True(SidekickDeployment.HasConflict(new[] { managed, managed with { Id = "g", Kind = "sidekick-generic" } }));
    }
}
