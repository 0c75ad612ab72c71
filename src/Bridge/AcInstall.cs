/*
 * Locates an assettocorsa install and summarizes its content. Detect tries the folder override
 * from Config.Load first. It then reads Steam's path from the registry, walks each library that
 * Libraries lists, and finally checks Steam's own folder. The first match goes to Scan, which
 * counts car and track folders and checks for CSP, reading its version through CspVersion. Any
 * exception becomes a not-found Result that carries the message in Note.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalsaVia.Bridge;

public static class AcInstall
{
    /// <summary>
    /// When Found is false, every other field is empty or zero and Note holds the reason detection
    /// failed; otherwise Note holds the CSP status.
    /// </summary>
    public record Result(bool Found, string Root, int CarCount, int IxvaZaCars, int TrackCount, string Note, string CspVersion);

    public static Result Detect()
    {
        try
        {
            var cfg = Config.Load();
            // An override naming a folder that does not exist is ignored without notice, and Steam
            // detection continues.
            if (!string.IsNullOrWhiteSpace(cfg.AcRootOverride) && Directory.Exists(cfg.AcRootOverride))
                return Scan(cfg.AcRootOverride);

            var steam = SteamPath();
            if (steam == null) return new Result(false, "", 0, 0, 0, "Steam not found in registry", "");

            foreach (var lib in Libraries(steam))
            {
                var ac = Path.Combine(lib, "steamapps", "common", "assettocorsa");
                var manifest = Path.Combine(lib, "steamapps", "appmanifest_244210.acf");
                // A library counts only if both the game folder and its app manifest exist, so a
                // folder left without a manifest is skipped here.
                if (Directory.Exists(ac) && File.Exists(manifest))
                    return Scan(ac);
            }
            // fallback: steam's own library even if manifest scan missed
            var def = Path.Combine(steam, "steamapps", "common", "assettocorsa");
            if (Directory.Exists(def)) return Scan(def);

            return new Result(false, "", 0, 0, 0, "Assetto Corsa not found in any Steam library", "");
        }
        catch (Exception ex)
        {
            return new Result(false, "", 0, 0, 0, "Detect error: " + ex.Message, "");
        }
    }

    private static string? SteamPath()
    {
        // The per-user key is tried before the machine-wide WOW6432Node key; the first value
        // naming an existing directory wins.
        foreach (var (key, sub, val) in new (RegistryKey, string, string)[]
        {
            (Registry.CurrentUser,  @"Software\Valve\Steam", "SteamPath"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
        })
        {
            using var k = key.OpenSubKey(sub);
            if (k?.GetValue(val) is string s && !string.IsNullOrEmpty(s) && Directory.Exists(s))
                return s.Replace('/', '\\');
        }
        return null;
    }

    private static IEnumerable<string> Libraries(string steam)
    {
        // Steam's own folder is yielded first, even when no vdf exists, so it is always checked
        // before other libraries.
        yield return steam;
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        // Takes every quoted "path" value from the vdf text and collapses escaped backslashes, so
        // "D:\\Lib" becomes D:\Lib.
        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
            yield return m.Groups[1].Value.Replace(@"\\", @"\");
    }

    private static Result Scan(string ac)
    {
        var cars = Path.Combine(ac, "content", "cars");
        var trk  = Path.Combine(ac, "content", "tracks");
        // A missing cars or tracks folder gives a count of zero instead of throwing.
        var carDirs = Directory.Exists(cars) ? Directory.GetDirectories(cars) : Array.Empty<string>();
        int ixvaZaCars = carDirs.Count(c => Path.GetFileName(c).Contains("IxvaZa", StringComparison.OrdinalIgnoreCase)
                                         || Path.GetFileName(c).Contains("IxvaZa", StringComparison.OrdinalIgnoreCase));
        int tr  = Directory.Exists(trk) ? Directory.GetDirectories(trk).Length : 0;
        // CSP counts as installed only if both dwrite.dll and an extension folder sit at the root.
        bool csp = File.Exists(Path.Combine(ac, "dwrite.dll")) && Directory.Exists(Path.Combine(ac, "extension"));
        return new Result(true, ac, carDirs.Length, ixvaZaCars, tr, csp ? "CSP detected" : "CSP NOT detected", csp ? CspVersion(ac) : "");
    }

    private static string CspVersion(string ac)
    {
        try
        {
            var ini = Path.Combine(ac, "extension", "config", "data_manifest.ini");
            if (!File.Exists(ini)) return "";
            foreach (var line in File.ReadLines(ini))
            {
                // The first line whose key is VERSION or starts with SHADERS_PATCH, in any case,
                // supplies the value; for example, "  version = abc  " yields "abc".
                var m = Regex.Match(line, @"(?i)^\s*(SHADERS_PATCH\w*|VERSION)\s*=\s*(.+)$");
                if (m.Success) return m.Groups[2].Value.Trim();
            }
        }
        catch { }
        // A missing file, no matching line or any read error all yield an empty string.
        return "";
    }
}
