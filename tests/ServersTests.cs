/*
 * Starts two local INFO endpoints and checks that probing lists only the one answering with JSON,
 * parsed into key, ports, name, track, client counts and cars. It also checks that a single track
 * lookup returns empty when nothing listens.
 */
using System.Text;
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class ServersTests
{
    [Fact]
    public async Task ProbeListsServersThatAnswer()
    {
        // The host override sends the probes to the local servers below; finally clears it for the
        // other tests.
        Environment.SetEnvironmentVariable("CALSAVIA_SERVER_HOST", "127.0.0.1");
        var info = """{"name":"IxvaZa Brooklyn","track":"csp/3495/../brookln","clients":3,"maxclients":24,"cars":["ixvaza_s13",null,"ks_other"]}""";
        using var good = Support.Serve(2050, new() { ["/INFO"] = Encoding.UTF8.GetBytes(info) });
        using var bad = Support.Serve(2051, new() { ["/INFO"] = Encoding.UTF8.GetBytes("<html>busy</html>") });
        try
        {
            var live = Assert.Single(await Servers.ProbeAll());
            // The udp port is not in the INFO body, so the probe supplies 2000 itself.
            Assert.Equal(("T2_brookln", "127.0.0.1", 2050, 2000), (live.Key, live.Ip, live.Http, live.Udp));
            Assert.Equal(("IxvaZa Brooklyn", "csp/3495/../brookln", 3, 24), (live.Name, live.Track, live.Clients, live.MaxClients));
            // The null entry in the cars array is dropped.
            Assert.Equal(new[] { "ixvaza_s13", "ks_other" }, live.Cars);

            Assert.Equal("csp/3495/../brookln", await Servers.FetchTrack("127.0.0.1", 2050));
            // Nothing listens on 2059, so the lookup yields an empty string instead of throwing.
            Assert.Equal("", await Servers.FetchTrack("127.0.0.1", 2059));
        }
        finally { Environment.SetEnvironmentVariable("CALSAVIA_SERVER_HOST", null); }
    }
}
