using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class ProtocolTests
{
    [Fact]
    public void JoinLinkGivesServerCarAndTrack()
    {
        var j = Protocol.ParseJoin(new[] { "ixvaza://join?ip=127.0.0.1&udp=2000&http=2050&car=ixvaza_s13&track=shuto-revival" });
        Assert.Equal(new Protocol.JoinArgs("127.0.0.1", 2000, 2050, "ixvaza_s13", "shuto-revival"), j);
    }

    [Fact]
    public void BadLinksAreSkippedForTheNextArgument()
    {
        var bad = new[]
        {
            "--minimized",
            "ixvaza://join?ip=127.0.0.1&http=2050&car=a",
            "ixvaza://join?ip=127.0.0.1&udp=x&http=2050&car=b",
            "ixvaza://browse?ip=127.0.0.1&udp=2000&http=2050&car=c",
        };
        // A plain flag, a join without udp, a non-numeric udp and a non-join host each give
        // nothing.
        Assert.Null(Protocol.ParseJoin(bad));
        var j = Protocol.ParseJoin(bad.Append("ixvaza://join?ip=127.0.0.1&udp=2001&http=2051").ToArray());
        // Parsing moves past bad entries to the first good link; a missing car and track become
        // empty strings.
        Assert.Equal(new Protocol.JoinArgs("127.0.0.1", 2001, 2051, "", ""), j);
    }
}
