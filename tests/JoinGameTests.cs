/*
 * Checks how joining turns a server's track name into a local track folder and layout, and the
 * messages Join gives when the install, the car, CSP or the track is missing. The last two checks
 * only happen with a process named steam running.
 */
using System.Diagnostics;
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class JoinGameTests
{
    [Fact]
    public void ResolveTrackFindsFolderAndLayout()
    {
        var ac = Support.AcInstall(csp: false);
        Directory.CreateDirectory(Path.Combine(ac, "content", "tracks", "shuto-revival"));

        // The csp/3495/../ prefix resolves to the name after it, imola, with no layout.
        Assert.Equal((true, "imola", ""), JoinGame.ResolveTrack(ac, "csp/3495/../imola"));
        Assert.Equal((true, "shuto-revival", ""), JoinGame.ResolveTrack(ac, "shuto-revival"));
        // Both shuto and shuto-revival exist; the longer shuto-revival is chosen, leaving night as
        // the layout.
        Assert.Equal((true, "shuto-revival", "night"), JoinGame.ResolveTrack(ac, "shuto-revival-night"));
        // The split still finds imola when the layout itself contains a dash.
        Assert.Equal((true, "imola", "bocinos-reverse"), JoinGame.ResolveTrack(ac, "imola-bocinos-reverse"));
        // With no matching folder the result is not found, yet the name is still split into track
        // and layout.
        Assert.Equal((false, "akina", "downhill"), JoinGame.ResolveTrack(ac, "akina-downhill"));
    }

    [Fact]
    public void JoinNeedsInstallAndCar()
    {
        var ac = Support.AcInstall(csp: false);
        // An empty root is reported as a missing install.
        Assert.StartsWith("AC install not found", JoinGame.Join("", "127.0.0.1", 2000, 2050, "ixvaza_s13", "imola", "p", false).Message);
        var r = JoinGame.Join(ac, "127.0.0.1", 2000, 2050, "ixvaza_missing", "imola", "p", false);
        Assert.Equal(new JoinGame.Result(false, "Car 'ixvaza_missing' is not installed - install it first"), r);
    }

    [Fact]
    public void JoinWithSteamChecksCspAndTrack()
    {
        // Steam is a host: a copy of sleep named steam stands in for the running client.
        var steam = Path.Combine(Support.NewDir(), "steam");
        // Join looks for a running process called steam, so the copy must keep that file name;
        // finally kills it so it does not outlive the test.
        File.Copy("/bin/sleep", steam);
        using var p = Process.Start(steam, "60");
        try
        {
            var ac = Support.AcInstall(csp: false);
            // Without the CSP files, a csp/ track is refused even though imola is installed.
            Assert.StartsWith("This server needs CSP", JoinGame.Join(ac, "127.0.0.1", 2000, 2050, "ixvaza_s13", "csp/3495/../imola", "p", false).Message);
            // akina has no folder, so the message names the resolved base track.
            Assert.StartsWith("Track 'akina' is not installed", JoinGame.Join(ac, "127.0.0.1", 2000, 2050, "ixvaza_s13", "akina-downhill", "p", false).Message);
        }
        finally { p.Kill(); }
    }
}
