/*
 * Classifies packages as Sidekick kinds and reports a conflict when there is more than one.
 * Validate checks a deployment JSON document and returns its expiry; it throws when the version,
 * server or token checks fail.
 */
using System.Text.Json;
namespace IxsaVex;
public static class SidekickDeployment
{
    public const string InstallerSha256 = "b4092f6e7e08ad47a579a33c013a67822124289b0f0d0f3c0a6d136a25b684e0";
    public static bool IsSidekick(Package p) => p.Kind is "sidekick-managed" or "sidekick-generic";
    /// <summary>
    /// Two or more Sidekick packages of either kind count as a conflict; zero or one does not.
    /// </summary>
    public static bool HasConflict(IEnumerable<Package> packages) => packages.Count(IsSidekick) > 1;
    public static DateTimeOffset Validate(string json, DateTimeOffset now)
    {
        using var d=JsonDocument.Parse(json); var r=d.RootElement;
        // A missing property makes GetProperty throw KeyNotFoundException.
        if(r.GetProperty("version").GetInt32()!=1 || r.GetProperty("server").GetString()!="https://remote.example" || string.IsNullOrWhiteSpace(r.GetProperty("token").GetString())) throw new InvalidDataException("Invalid Sidekick deployment configuration.");
        // expiresAt is read as Unix milliseconds, so 1000 is one second past the epoch.
        var expiry=DateTimeOffset.FromUnixTimeMilliseconds(r.GetProperty("expiresAt").GetInt64());
        // An expiry equal to now already counts as expired.
        if(now>=expiry) throw new InvalidDataException("Sidekick enrollment credential expired; obtain a renewed custom package.");
        return expiry;
    }
}
