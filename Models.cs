/*
 * Describes an install catalog and checks it, throwing InvalidDataException at the first broken
 * rule. It also turns installer exit codes into outcomes, builds winget arguments and masks
 * key-shaped text. These three helpers are pure functions that don't depend on each other.
 */
using System.Text.RegularExpressions;
namespace IxsaVex;
/// <summary>
/// Validate reads Url, DriveFileId, Sha256, Publishers and Arguments only for exe and diskgenius
/// kinds, and PackageId and Source only for winget.
/// </summary>
public record Package(string Id,string Name,string Group,string Kind,string PackageId="",string Source="winget",bool Selected=false,string Note="",string Url="",string DriveFileId="",string Sha256="",string[]? Publishers=null,string[]? Arguments=null);
public record Catalog(int SchemaVersion,List<Package> Packages,string OfficeFolderUrl,string OfficeIsoFileId,string OfficeIsoSha256){
 /// <summary>
 /// The schema must be exactly 1 with 1 to 100 packages, and ID duplicates are compared
 /// case-sensitively.
 /// </summary>
 public void Validate(){ if(SchemaVersion!=1||Packages.Count==0||Packages.Count>100)throw new InvalidDataException("Unsupported catalog.");
 if(Packages.Select(p=>p.Id).Distinct().Count()!=Packages.Count)throw new InvalidDataException("Duplicate item IDs.");
 // For exe and diskgenius, a DriveFileId skips the Url check; otherwise Url must be absolute https
 // without user info. Each needs a 64-hex hash or a publisher, plus non-empty arguments without
 // NUL.
 foreach(var p in Packages){ if(!Regex.IsMatch(p.Id,@"\A[a-z0-9-]{1,50}\z")||p.Name.Length>100||p.Note.Length>300)throw new InvalidDataException("Invalid catalog item."); if(!new[]{"winget","exe","diskgenius","office","wsl","package-manager","sidekick-managed","sidekick-generic"}.Contains(p.Kind))throw new InvalidDataException("Unknown installation type."); if(p.Kind=="winget"&&(!Regex.IsMatch(p.PackageId,@"\A[A-Za-z0-9][A-Za-z0-9._+-]{0,119}\z")||!new[]{"winget","msstore"}.Contains(p.Source)))throw new InvalidDataException("Invalid package source."); if(p.Kind is "exe" or "diskgenius"){ if(p.DriveFileId!=""){ if(!Regex.IsMatch(p.DriveFileId,@"\A[A-Za-z0-9_-]{10,100}\z"))throw new InvalidDataException("Invalid Drive installer ID."); } else if(!Uri.TryCreate(p.Url,UriKind.Absolute,out var source)||source.Scheme!="https"||!string.IsNullOrEmpty(source.UserInfo))throw new InvalidDataException("Installer source requires HTTPS."); if(p.Sha256!=""&&!Regex.IsMatch(p.Sha256,@"\A[0-9a-fA-F]{64}\z"))throw new InvalidDataException("Invalid installer hash."); if(p.Sha256==""&&(p.Publishers==null||p.Publishers.Length==0))throw new InvalidDataException("Installer requires a pinned hash or trusted publisher."); if(p.Arguments==null||p.Arguments.Length==0||p.Arguments.Any(a=>a.Contains('\0')))throw new InvalidDataException("Invalid installer arguments."); if(p.Kind=="diskgenius"&&p.Url!="https://www.diskgenius.com/download.php")throw new InvalidDataException("DiskGenius requires its official download page.");}}
 // The ISO ID is mandatory while its hash may be empty.
 if(!Regex.IsMatch(OfficeIsoFileId,@"\A[A-Za-z0-9_-]{10,100}\z"))throw new InvalidDataException("Invalid Drive ISO ID."); if(OfficeIsoSha256!=""&&!Regex.IsMatch(OfficeIsoSha256,@"\A[0-9a-fA-F]{64}\z"))throw new InvalidDataException("Invalid ISO hash."); if(!Uri.TryCreate(OfficeFolderUrl,UriKind.Absolute,out var officeSource)||officeSource.Scheme!="https")throw new InvalidDataException("Office source requires HTTPS."); }
}
public record Outcome(Stage Stage,string Message,int? ExitCode=null,bool Reboot=false);
/// <summary>
/// Casting to uint lets negative codes match the hex cases, so -1978334967 becomes 0x8A150109 and
/// yields Reboot.
/// </summary>
public static class ExitCodes { public static Outcome Interpret(int value){ var u=unchecked((uint)value); return u switch {0=>new(Stage.Complete,"Completed successfully.",value),3010 or 1641 or 0x8A150109 or 0x8A15010B=>new(Stage.Reboot,"Completed; restart Windows before use.",value,true),0x8A15002B or 0x8A150061 or 0x8A15010D=>new(Stage.Current,"Already installed / no applicable update.",value),0x8A15010A=>new(Stage.Attention,"Restart Windows, then retry this item.",value,true),_=>new(Stage.Warning,$"Installer returned 0x{u:X8}. Retry or skip; see troubleshooting guide.",value)}; } }
/// <summary>
/// Exact id plus explicit source pin one package, and the remaining flags keep the run unattended.
/// </summary>
public static class Commands { public static string[] Winget(Package p)=>new[]{"install","--id",p.PackageId,"--exact","--source",p.Source,"--silent","--accept-package-agreements","--accept-source-agreements","--disable-interactivity"}; }
/// <summary>
/// Replaces, ignoring case, five hyphen-joined groups of five letters or digits, like
/// AAAAA-BBBBB-CCCCC-DDDDD-EEEEE.
/// </summary>
public static class Privacy { public static string Redact(string text)=>Regex.Replace(text,@"(?i)\b[A-Z0-9]{5}(?:-[A-Z0-9]{5}){4}\b","[REDACTED]"); }
