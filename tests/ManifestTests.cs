/*
 * Generates a car manifest from a fake install and reads the written JSON back. It checks which
 * cars are included and in what order, each entry's path, hash and size, and the messages for an
 * install without IxvaZa cars and for an empty root.
 */
using System.Text;
using System.Text.Json;
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class ManifestTests
{
    [Fact]
    public void ManifestListsIxvaZaCarFiles()
    {
        var ac = Support.AcInstall(csp: false);
        var r = Manifest.Generate(ac);
        Assert.True(r.Ok, r.Message);
        // ks_other is left out, leaving two IxvaZa cars with one car.ini each.
        Assert.Equal((2, 2), (r.Cars, r.Files));

        using var doc = JsonDocument.Parse(File.ReadAllText(r.OutPath));
        var cars = doc.RootElement.GetProperty("cars").EnumerateArray().ToArray();
        // The IxvaZa match ignores case, and IxvaZa_ae86 sorts first, so cars[1] is ixvaza_s13.
        Assert.Equal(new[] { "IxvaZa_ae86", "ixvaza_s13" }, cars.Select(c => c.GetProperty("Car").GetString()));
        var entry = cars[1].GetProperty("Entries")[0];
        var body = Encoding.UTF8.GetBytes("[INFO]\nNAME=ixvaza_s13");
        Assert.Equal("data/car.ini", entry.GetProperty("Path").GetString());
        // Sha256 is lowercase hex of the file body, the form Support.Hash produces.
        Assert.Equal(Support.Hash(body), entry.GetProperty("Sha256").GetString());
        Assert.Equal(body.Length, entry.GetProperty("Size").GetInt64());
    }

    [Fact]
    public void ManifestNeedsIxvaZaCarsAndARoot()
    {
        var ac = Support.NewDir();
        Support.Write(ac, "content/cars/ks_other/data/car.ini", "");
        Assert.Equal("No IxvaZa cars found in this install", Manifest.Generate(ac).Message);
        Assert.Equal("AC install not found - run the Garage scan first", Manifest.Generate("").Message);
    }
}
