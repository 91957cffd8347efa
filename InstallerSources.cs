/*
 * Finds the newest DiskGenius installer build linked from an HTML page and returns its absolute
 * download URL.
 */
using System.Net.Http; using System.Text.RegularExpressions;
namespace IxsaVex;
/// <summary>
/// Builds compare as numbers, so 1000000 outranks 999999; no match throws instead.
/// </summary>
public static class InstallerSources { public static string DiskGeniusUrl(string html) { var builds=Regex.Matches(html,@"/dyna_download/\?software=DGEngSetup([0-9]{6,12})\.exe").Cast<Match>().Select(m=>m.Groups[1].Value).Distinct().OrderByDescending(long.Parse).ToArray(); if(builds.Length==0)throw new HttpRequestException("Official installer link unavailable."); return "https://www.diskgenius.com/dyna_download/?software=DGEngSetup"+builds[0]+".exe"; } }
