/*
 * Installs and updates car content from a remote manifest into the AC content/cars folder.
 * FetchManifest downloads and parses manifest.json. Status checks each entry against a marker file
 * in the car's folder that holds the SHA-256 of the installed archive. Install downloads, verifies
 * and extracts one car, and writes that marker only after extraction succeeds. Each public method
 * returns a failure result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalsaVia.Bridge;

public static class ContentSync
{
    // CALSAVIA_CONTENT_URL points the launcher's content at another server (with a trailing slash).
    static string Base => Environment.GetEnvironmentVariable("CALSAVIA_CONTENT_URL") ?? "https://launcher.example/static/launcher/";
    /// <summary>
    /// One client serves every request, and the 20-minute timeout has to cover a whole archive
    /// download.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(20) };

    /// <summary>
    /// Files is optional in the manifest and becomes 0 when it is absent. The other four fields are
    /// required.
    /// </summary>
    private record ManifestCar(string Id, string Zip, string Sha256, long ZipBytes, int Files);
    public record CarState(string Id, string Status /* installed | update | missing */, long ZipBytes);

    /// <summary>
    /// Throws if the request fails or a required property is missing, and the callers catch that. A
    /// JSON null in a string field becomes an empty string.
    /// </summary>
    static async Task<List<ManifestCar>> FetchManifest()
    {
        var json = await Http.GetStringAsync(Base + "manifest.json");
        using var doc = JsonDocument.Parse(json);
        var list = new List<ManifestCar>();
        foreach (var el in doc.RootElement.GetProperty("cars").EnumerateArray())
            list.Add(new ManifestCar(
                el.GetProperty("id").GetString() ?? "",
                el.GetProperty("zip").GetString() ?? "",
                el.GetProperty("sha256").GetString() ?? "",
                el.GetProperty("zipBytes").GetInt64(),
                el.TryGetProperty("files", out var f) ? f.GetInt32() : 0));
        return list;
    }

    public static async Task<(bool AmOk, string AmMessage, List<CarState> Cars)> Status(string acRoot)
    {
        try
        {
            if (string.IsNullOrEmpty(acRoot)) return (false, "AC install not found", new());
            var manifest = await FetchManifest();
            var states = new List<CarState>();
            foreach (var m in manifest)
            {
                var dir = Path.Combine(acRoot, "content", "cars", m.Id);
                // A missing marker, or one whose trimmed text differs from the manifest hash,
                // counts as "update".
                var marker = Path.Combine(dir, ".ixvaza-version");
                string status;
                if (!Directory.Exists(dir)) status = "missing";
                else if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != m.Sha256) status = "update";
                else status = "installed";
                states.Add(new CarState(m.Id, status, m.ZipBytes));
            }
            return (true, "", states);
        }
        catch (Exception ex) { return (false, ex.Message, new()); }
    }

    public static async Task<(bool Ok, string Message)> Install(string acRoot, string carId, Action<int, string> progress)
    {
        // Set once the download starts, so a later failure deletes the file it wrote.
        string? tmp = null;
        try
        {
            var manifest = await FetchManifest();
            var car = manifest.FirstOrDefault(c => c.Id == carId);
            if (car == null) return (false, "Unknown car: " + carId);

            var drive = new DriveInfo(Path.GetPathRoot(acRoot) ?? "C:\\");
            // Needs three times the archive size free. For example, a 100 MB zip needs 300 MB. The
            // MB figure in the message is integer-divided, so it rounds down.
            if (drive.AvailableFreeSpace < car.ZipBytes * 3)
                return (false, $"Not enough disk space - need ~{(car.ZipBytes * 3) / 1048576} MB free on {Path.GetPathRoot(acRoot)}");

            progress(2, "downloading");
            tmp = Path.Combine(Path.GetTempPath(), car.Zip);
            using (var resp = await Http.GetAsync(Base + "cars/" + car.Zip, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header, the manifest's ZipBytes is used as the expected
                // size.
                var total = resp.Content.Headers.ContentLength ?? car.ZipBytes;
                await using var inS = await resp.Content.ReadAsStreamAsync();
                await using var outS = File.Create(tmp);
                var buf = new byte[1 << 16];
                long done = 0; int n;
                int lastPct = -1;
                while ((n = await inS.ReadAsync(buf)) > 0)
                {
                    await outS.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // Maps the download onto 80 points of progress. For example, 500 of 1000 bytes
                    // gives 40, which is reported as 42. Math.Max stops a zero total from dividing
                    // by zero. lastPct limits callbacks to one per whole-point change.
                    int pct = (int)((done * 80) / Math.Max(1, total)); // 2..82
                    if (pct != lastPct) { lastPct = pct; progress(2 + pct, "downloading"); }
                }
            }

            progress(84, "verifying");
            string hash;
            using (var sha = SHA256.Create())
            await using (var fs = File.OpenRead(tmp))
            {
                // The hex is lowercased before the case-sensitive comparison with the manifest
                // hash.
                hash = Convert.ToHexString(await sha.ComputeHashAsync(fs)).ToLowerInvariant();
            }
            if (hash != car.Sha256) { File.Delete(tmp); return (false, "Download corrupted (hash mismatch) - try again"); }

            progress(88, "installing");
            var carsDir = Path.Combine(acRoot, "content", "cars");
            var dest = Path.Combine(carsDir, car.Id);
            var oldDir = dest + ".ixvaza-old";
            // Any existing install is moved aside first. A leftover backup from an earlier run is
            // deleted so that the move can succeed.
            if (Directory.Exists(dest))
            {
                if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true);
                Directory.Move(dest, oldDir);
            }
            try
            {
                Directory.CreateDirectory(dest);
                System.IO.Compression.ZipFile.ExtractToDirectory(tmp, dest, true);
                File.WriteAllText(Path.Combine(dest, ".ixvaza-version"), car.Sha256);
            }
            catch
            {
                // If extraction fails, the partial folder is removed and the previous install is
                // moved back before the error is rethrown to the outer handler.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                if (Directory.Exists(oldDir)) Directory.Move(oldDir, dest);  // rollback
                throw;
            }
            if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true);
            File.Delete(tmp);
            progress(100, "done");
            return (true, car.Id + " installed");
        }
        catch (Exception ex)
        {
            // tmp is still null when the failure comes before the download. Cleanup errors are
            // swallowed so that the original message is returned.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return (false, "Install failed: " + ex.Message);
        }
    }

    public static async Task<HashSet<string>> ManifestIds()
    {
        // Ids compare case-insensitively. Any failure yields an empty set, which looks the same as
        // an empty manifest.
        try { return (await FetchManifest()).Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch { return new HashSet<string>(); }
    }
}
