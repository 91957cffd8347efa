using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxsaVex;

/// <summary>
/// Shared plumbing: the data folder, embedded resources, child processes, and the installation of
/// one catalog item by its kind.
/// </summary>
public static class Engine
{
    static readonly HttpClient Http = new();

    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaVex");

    public static string Resource(string name)
    {
        var assembly = typeof(Engine).Assembly;
        using var reader = new StreamReader(assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith(name)))!);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Starts the program with no shell and no window, each argument passed as it is, and returns
    /// its exit code once it ends.
    /// </summary>
    public static async Task<int> Run(string file, IEnumerable<string> args, Dictionary<string, string>? environment = null)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        foreach (var variable in environment ?? []) info.EnvironmentVariables[variable.Key] = variable.Value;
        using var process = Process.Start(info)!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    /// <summary>
    /// Writes the embedded PowerShell script to DataRoot and runs it with the given environment.
    /// </summary>
    public static Task<int> Script(string name, Dictionary<string, string> environment)
    {
        string path = Path.Combine(DataRoot, name);
        File.WriteAllText(path, Resource(name));
        return Run("powershell", ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", path], environment);
    }

    public static async Task<Outcome> Install(Package p, Catalog catalog, Action<string> progress) => p.Kind switch
    {
        "winget" => ExitCodes.Interpret(await Run("winget", Commands.Winget(p))),
        "package-manager" => ExitCodes.Interpret(await Run("powershell", ["-NoProfile", "-Command", "Add-AppxPackage -RegisterByFamilyName -MainPackage Microsoft.DesktopAppInstaller_8wekyb3d8bbwe"])),
        "wsl" => ExitCodes.Interpret(await Run("wsl", ["--install", "--no-distribution"])),
        "exe" => await Installer(p, p.DriveFileId != "" ? Drive(p.DriveFileId) : p.Url, progress),
        // The official page names the current build; the installer is then handled as for exe.
        "diskgenius" => await Installer(p, InstallerSources.DiskGeniusUrl(await Http.GetStringAsync(p.Url)), progress),
        "office" => await Office(catalog, progress),
        _ => await SidekickInstaller.Install(p.Kind == "sidekick-managed", progress)
    };

    static string Drive(string id) => $"https://drive.usercontent.google.com/download?id={id}&export=download&confirm=t";

    static async Task<string> Download(string url, string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        using (var target = File.Create(file)) await (await response.Content.ReadAsStreamAsync()).CopyToAsync(target);
        return file;
    }

    static async Task<bool> Matches(string file, string sha256)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without a pinned hash, the Authenticode signer must be a listed publisher whose chain builds.
    /// </summary>
    static bool Signed(Package p, string file)
    {
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            using var chain = new X509Chain();
            return p.Publishers!.Contains(certificate.GetNameInfo(X509NameType.SimpleName, false)) && chain.Build(certificate);
        }
        catch (CryptographicException) { return false; }
    }

    static async Task<Outcome> Installer(Package p, string url, Action<string> progress)
    {
        progress("Downloading the installer…");
        string file = await Download(url, Path.Combine(DataRoot, "Downloads", p.Id + ".exe"));
        if (!(p.Sha256 != "" ? await Matches(file, p.Sha256) : Signed(p, file)))
            return new(Stage.Verification, "The downloaded installer failed verification and was not run.");
        progress("Running the installer…");
        return ExitCodes.Interpret(await Run(file, p.Arguments!));
    }

    /// <summary>
    /// The image comes from the payload appended to this executable, else from its Drive file.
    /// </summary>
    static async Task<Outcome> Office(Catalog catalog, Action<string> progress)
    {
        string folder = Path.Combine(DataRoot, "Office"), image;
        if (OfflinePayload.Inspect(Environment.ProcessPath!) is not null)
            image = await OfflinePayload.Extract(Environment.ProcessPath!, folder, percent => progress($"Extracting the Office image… {percent}%"));
        else
        {
            progress("Downloading the Office image…");
            try { image = await Download(Drive(catalog.OfficeIsoFileId), Path.Combine(folder, "Office2021.iso")); }
            catch (Exception) { return new(Stage.Attention, $"The Office image could not be downloaded. Fetch it from {catalog.OfficeFolderUrl}, then retry."); }
            if (catalog.OfficeIsoSha256 != "" && !await Matches(image, catalog.OfficeIsoSha256))
                return new(Stage.Verification, "The downloaded Office image failed its integrity check.");
        }
        progress("Installing Office…");
        return ExitCodes.Interpret(await Script("Office.ps1", new() { ["WW_OFFICE_ISO"] = image }));
    }
}
