/*
 * Prepares and launches an Assetto Corsa online session. Join first checks the install, the car,
 * that Steam is running and any CSP requirement. It then resolves the server's track string with
 * ResolveTrack and reads the Steam id with SteamId64. Finally it overwrites cfg\race.ini under
 * Documents with a [REMOTE] block for the server and starts acs.exe. Every failure comes back as a
 * Result with a message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CalsaVia.Bridge;

public static class JoinGame
{
    public record Result(bool Ok, string Message);

    // "imola-bocinos" and "csp/3495/../drift-track" style vars;
    // returns (track, layout) or (false, missing-track)
    public static (bool ok, string track, string layout) ResolveTrack(string acRoot, string raw)
    {
        var s = raw ?? "";
        // Strips a "csp/<digits>/../" prefix so that only the track part remains.
        var m = Regex.Match(s, @"^csp/\d+/\.\./(.+)$");
        if (m.Success) s = m.Groups[1].Value;
        if (s.Length == 0) return (false, "", "");
        var dir = Path.Combine(acRoot, "content", "tracks");
        if (Directory.Exists(Path.Combine(dir, s))) return (true, s, "");
        // Scans dashes from the right, so the longest existing folder prefix wins. For example,
        // given "imola-bocinos" with no such folder but tracks/imola present, it returns ("imola",
        // "bocinos").
        for (int i = s.Length - 1; i > 0; i--)
            if (s[i] == '-' && Directory.Exists(Path.Combine(dir, s.Substring(0, i))))
                return (true, s.Substring(0, i), s.Substring(i + 1));
        // When nothing matches, ok is false and the name before the first dash is returned so the
        // caller can report which track is missing.
        var dash = s.IndexOf('-');
        return (false, dash > 0 ? s.Substring(0, dash) : s, dash > 0 ? s.Substring(dash + 1) : "");
    }

    public static Result Join(string acRoot, string ip, int udp, int http,
                              string car, string trackRaw, string driverName, bool cspOk)
    {
        try
        {
            if (!Directory.Exists(acRoot))
                return new Result(false, "AC install not found - run the Garage scan first");
            if (!Directory.Exists(Path.Combine(acRoot, "content", "cars", car)))
                return new Result(false, "Car '" + car + "' is not installed - install it first");
            if (Process.GetProcessesByName("steam").Length == 0)
                return new Result(false, "Steam is not running - start Steam first, then join");
            // Tested on the raw value, because ResolveTrack removes the csp/ prefix.
            if ((trackRaw ?? "").StartsWith("csp/") && !cspOk)
                return new Result(false, "This server needs CSP (Custom Shaders Patch). Install Content Manager + CSP, then rejoin");

            var (ok, track, layout) = ResolveTrack(acRoot, trackRaw ?? "");
            if (!ok && track.Length > 0)
                return new Result(false, $"Track '{track}' is not installed - this server runs it. Get it via Content Manager, then rejoin");
            // track is empty only when the stripped raw value was empty, so this fallback never
            // hides a missing track.
            if (track.Length == 0) { track = "imola"; layout = ""; }   // last-resort fallback only

            var steamId = SteamId64();
            if (steamId == null) return new Result(false, "Steam ID not found - is Steam running / installed?");
            if (string.IsNullOrWhiteSpace(driverName)) driverName = Environment.UserName;

            var cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Assetto Corsa", "cfg");
            Directory.CreateDirectory(cfgDir);
            var raceIni = Path.Combine(cfgDir, "race.ini");
            // The backup is overwritten on every join, so it only holds the race.ini from just
            // before the latest join.
            if (File.Exists(raceIni)) File.Copy(raceIni, raceIni + ".ixvaza-backup", true);

            // The whole file is replaced, not merged. GUID carries the Steam id found above.
            File.WriteAllText(raceIni, $@"[RACE]
MODEL={car}
MODEL_CONFIG=
SKIN=
TRACK={track}
CONFIG_TRACK={layout}
AI_LEVEL=98

[CAR_0]
SETUP=
SKIN=
MODEL=-
DRIVER_NAME={driverName}
NATION_CODE=
NATIONALITY=
BALLAST=0
RESTRICTOR=0

[SESSION_0]
NAME=Practice
TYPE=1
DURATION_MINUTES=960
SPAWN_SET=START

[REMOTE]
SERVER_IP={ip}
SERVER_PORT={udp}
SERVER_HTTP_PORT={http}
SERVER_NAME=IxvaZa
NAME={driverName}
REQUESTED_CAR={car}
GUID={steamId}
PASSWORD=
ACTIVE=1

[HEADER]
__CM_FEATURE_SET=2
");

            var appId = Path.Combine(acRoot, "steam_appid.txt");
            // Written only when the file is absent, so an existing one is left untouched.
            if (!File.Exists(appId)) File.WriteAllText(appId, "244210");

            var acs = Path.Combine(acRoot, "acs.exe");
            if (!File.Exists(acs)) return new Result(false, "acs.exe not found in the AC root");
            Process.Start(new ProcessStartInfo(acs) { WorkingDirectory = acRoot, UseShellExecute = true });
            return new Result(true, "Launching Assetto Corsa - see you on the road");
        }
        catch (Exception ex)
        {
            return new Result(false, "Join failed: " + ex.Message);
        }
    }

    static string? SteamId64()
    {
        try
        {
            // Tries the registry's ActiveUser value first. A nonzero 32-bit account number is
            // added to a fixed base to give the 64-bit id, so account 5 gives the base plus 5.
            using var ap = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
            var v = ap?.GetValue("ActiveUser");
            if (v is int id && id != 0) return (76561197960265728UL + (uint)id).ToString();
            using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            var path = steam?.GetValue("SteamPath") as string;
            if (path != null)
            {
                // SteamPath may contain forward slashes, so they are converted before the
                // loginusers.vdf path is built.
                var vdf = Path.Combine(path.Replace('/', '\\'), "config", "loginusers.vdf");
                if (File.Exists(vdf))
                {
                    var text = File.ReadAllText(vdf);
                    // [^}]* keeps the match inside a single user block, so this picks the id whose
                    // block has MostRecent set to "1". Otherwise the first 17-digit id in the file
                    // is used.
                    var mr = Regex.Match(text, "\"(7656119\\d{10})\"\\s*\\{[^}]*\"MostRecent\"\\s*\"1\"", RegexOptions.Singleline);
                    if (mr.Success) return mr.Groups[1].Value;
                    var any = Regex.Matches(text, "\"(7656119\\d{10})\"");
                    if (any.Count > 0) return any[0].Groups[1].Value;
                }
            }
        }
        catch { }
        // Returns null on any failure or when no id is found, and Join then refuses to launch.
        return null;
    }
}
