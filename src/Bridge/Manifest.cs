/*
 * Scans the car folders under the given install's content/cars directory whose names contain
 * "IxvaZa", hashes every file inside them with SHA-256, and writes the per-car file lists as
 * indented JSON to a CalsaVia folder under the user's application data. Generate returns a Result
 * carrying counts, total size in megabytes and the output path. Every failure, including
 * exceptions, comes back as a Result with Ok false and zeroed figures rather than being thrown.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalsaVia.Bridge;

public static class Manifest
{
    public record FileEntry(string Path, string Sha256, long Size);
    public record CarEntry(string Car, int Files, long Bytes, List<FileEntry> Entries);
    public record Result(bool Ok, string Message, int Cars, int Files, string TotalMb, string OutPath);

    public static Result Generate(string acRoot)
    {
        try
        {
            if (string.IsNullOrEmpty(acRoot) || !Directory.Exists(acRoot))
                return new Result(false, "AC install not found - run the Garage scan first", 0, 0, "0", "");
            // If content/cars does not exist, GetDirectories throws and the catch at the end turns
            // that into a "Manifest error" result.
            var carDirs = Directory.GetDirectories(Path.Combine(acRoot, "content", "cars"))
                .Where(d => { string n = Path.GetFileName(d); return n.Contains("IxvaZa", StringComparison.OrdinalIgnoreCase) || n.Contains("IxvaZa", StringComparison.OrdinalIgnoreCase); })
                .OrderBy(d => d)
                .ToArray();
            if (carDirs.Length == 0)
                return new Result(false, "No IxvaZa cars found in this install", 0, 0, "0", "");
            var cars = new List<CarEntry>();
            long totalBytes = 0; int totalFiles = 0;
            // One SHA256 instance is reused for every file; each ComputeHash call hashes its
            // stream independently.
            using var sha = SHA256.Create();
            foreach (string dir in carDirs)
            {
                var entries = new List<FileEntry>(); long bytes = 0;
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Paths are stored relative to the car folder with forward slashes, so
                    // "data\car.ini" becomes "data/car.ini".
                    string rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                    using var fs = File.OpenRead(f);
                    string hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                    // fs.Length is read after hashing and is still the file's size.
                    entries.Add(new FileEntry(rel, hash, fs.Length)); bytes += fs.Length;
                }
                totalBytes += bytes; totalFiles += entries.Count;
                cars.Add(new CarEntry(Path.GetFileName(dir), entries.Count, bytes, entries));
            }
            var doc = new { generated = DateTime.UtcNow.ToString("O"), acRoot, cars };
            string outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsaVia");
            Directory.CreateDirectory(outDir);
            string path = Path.Combine(outDir, "content-manifest.json");
            File.WriteAllText(path, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            // Bytes are divided by 1048576, so 5,242,880 bytes reports "5.0".
            return new Result(true, "Manifest written", cars.Count, totalFiles, (totalBytes / 1048576.0).ToString("N1"), path);
        }
        catch (Exception ex) { return new Result(false, "Manifest error: " + ex.Message, 0, 0, "0", ""); }
    }
}
