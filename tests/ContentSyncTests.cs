/*
 * Tests manifest-driven car syncing against a local HTTP server that serves a manifest and car
 * zips. The constructor builds one valid pack and offers it three ways: with a matching hash, with
 * a wrong hash, and as a non-zip body with its own correct hash. Status is expected to compare
 * each car folder's .ixvaza-version file with the manifest hash. Install is expected to replace a
 * folder on success and to leave the old one untouched when the hash or the extraction fails.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

// The launcher's manifest and car packs, served on 127.0.0.1 and pointed at by CALSAVIA_CONTENT_URL.
public class ContentSyncTests : IDisposable
{
    /// <summary>
    /// A fixed port works only because the assembly runs its tests one at a time.
    /// </summary>
    const int Port = 18471;
    /// <summary>
    /// Maps request path to body; the server looks paths up in this same dictionary on each
    /// request, so entries added after it starts are still served.
    /// </summary>
    readonly Dictionary<string, byte[]> _files = new();
    readonly List<object> _cars = new();
    readonly IDisposable _server;

    public ContentSyncTests()
    {
        Environment.SetEnvironmentVariable("CALSAVIA_CONTENT_URL", $"http://127.0.0.1:{Port}/");
        _server = Support.Serve(Port, _files);
        var pack = Support.NewDir();
        Support.Write(pack, "data/car.ini", "[INFO]\nNAME=new");
        Support.Write(pack, "ui/ui_car.json", "{}");
        var zip = Path.Combine(Support.NewDir(), "pack.zip");
        ZipFile.CreateFromDirectory(pack, zip);
        var zipBytes = File.ReadAllBytes(zip);
        // The advertised hash matches the bytes served, so this car installs cleanly.
        Offer("ixvaza_s13", zipBytes, Support.Hash(zipBytes));
        // Same zip, but the advertised hash belongs to other bytes, so the download must fail the
        // hash check.
        Offer("ixvaza_bad", zipBytes, Support.Hash(Encoding.UTF8.GetBytes("other")));
        // The hash is correct for these bytes, so this car gets past the hash check and must fail
        // at extraction instead.
        var noZip = Encoding.UTF8.GetBytes("not a zip");
        Offer("ixvaza_nozip", noZip, Support.Hash(noZip));
        // The manifest is written last, once every Offer has filled _cars; cars keep offer order,
        // which the Cars[0] asserts rely on.
        _files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { cars = _cars });
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("CALSAVIA_CONTENT_URL", null);
    }

    void Offer(string id, byte[] zip, string sha)
    {
        _files["/cars/" + id + ".zip"] = zip;
        // files = 2 matches the two files put in the pack.
        _cars.Add(new { id, zip = id + ".zip", sha256 = sha, zipBytes = zip.LongLength, files = 2 });
    }

    string Sha(string id) => Support.Hash(_files["/cars/" + id + ".zip"]);

    [Fact]
    public async Task StatusComparesFoldersWithTheManifest()
    {
        var ac = Support.NewDir();
        // The trailing newline is still expected to count as installed.
        Support.Write(ac, "content/cars/ixvaza_s13/.ixvaza-version", Sha("ixvaza_s13") + "\n");
        // A recorded hash that differs from the manifest means update.
        Support.Write(ac, "content/cars/ixvaza_bad/.ixvaza-version", "0123");
        // A folder with no version file is update too, not missing.
        Directory.CreateDirectory(Path.Combine(ac, "content", "cars", "ixvaza_nozip"));

        var cs = await ContentSync.Status(ac);
        Assert.True(cs.AmOk, cs.AmMessage);
        Assert.Equal(new[] { "ixvaza_s13 installed", "ixvaza_bad update", "ixvaza_nozip update" }, cs.Cars.Select(c => c.Id + " " + c.Status));

        Directory.Delete(Path.Combine(ac, "content", "cars", "ixvaza_s13"), true);
        // With the folder gone the car turns missing; Cars[0] is ixvaza_s13 by manifest order.
        Assert.Equal("missing", (await ContentSync.Status(ac)).Cars[0].Status);
        // An empty root is reported as no install instead of a car list.
        var none = await ContentSync.Status("");
        Assert.Equal((false, "AC install not found"), (none.AmOk, none.AmMessage));
    }

    [Fact]
    public async Task InstallReplacesTheCarFolder()
    {
        var ac = Support.NewDir();
        Support.Write(ac, "content/cars/ixvaza_s13/old.txt", "old");
        var steps = new List<(int, string)>();

        // The callback receives a percent and a phase name; the last call must be 100 and done.
        var ir = await ContentSync.Install(ac, "ixvaza_s13", (p, phase) => steps.Add((p, phase)));
        Assert.Equal((true, "ixvaza_s13 installed"), (ir.Ok, ir.Message));
        var dir = Path.Combine(ac, "content", "cars", "ixvaza_s13");
        Assert.Equal("[INFO]\nNAME=new", File.ReadAllText(Path.Combine(dir, "data", "car.ini")));
        Assert.True(File.Exists(Path.Combine(dir, "ui", "ui_car.json")));
        // old.txt being gone shows the folder was replaced, not merged into.
        Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        // The version file holds the bare hash, with no newline.
        Assert.Equal(Sha("ixvaza_s13"), File.ReadAllText(Path.Combine(dir, ".ixvaza-version")));
        Assert.Equal((100, "done"), steps[^1]);
        Assert.Equal("installed", (await ContentSync.Status(ac)).Cars[0].Status);
    }

    [Fact]
    public async Task FailedInstallKeepsTheOldFolder()
    {
        var ac = Support.NewDir();
        Support.Write(ac, "content/cars/ixvaza_bad/old.txt", "old");
        Support.Write(ac, "content/cars/ixvaza_nozip/old.txt", "old");

        var bad = await ContentSync.Install(ac, "ixvaza_bad", (_, _) => { });
        Assert.Equal((false, "Download corrupted (hash mismatch) - try again"), (bad.Ok, bad.Message));
        var noZip = await ContentSync.Install(ac, "ixvaza_nozip", (_, _) => { });
        Assert.False(noZip.Ok);
        Assert.StartsWith("Install failed: ", noZip.Message);
        foreach (var id in new[] { "ixvaza_bad", "ixvaza_nozip" })
            Assert.Equal(new[] { "old.txt" }, Directory.GetFiles(Path.Combine(ac, "content", "cars", id)).Select(Path.GetFileName));
        // No .ixvaza-old sibling may be left behind after the extraction fails.
        Assert.False(Directory.Exists(Path.Combine(ac, "content", "cars", "ixvaza_nozip.ixvaza-old")));

        // An id absent from the manifest is refused by name.
        Assert.Equal((false, "Unknown car: ks_other"), await ContentSync.Install(ac, "ks_other", (_, _) => { }));
    }
}
