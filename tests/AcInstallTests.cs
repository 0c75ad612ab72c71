/*
 * Runs install detection against fake AC folders and checks the counts, CSP note and version it
 * reports; the folder reaches the detector only through the saved settings override.
 */
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class AcInstallTests
{
    /// <summary>
    /// Detect reads its root from the saved settings, so the override has to be saved before each
    /// call.
    /// </summary>
    static AcInstall.Result Scan(string ac)
    {
        new Config { AcRootOverride = ac }.Save();
        return AcInstall.Detect();
    }

    [Fact]
    public void ScanCountsCarsTracksAndCsp()
    {
        var ac = Support.AcInstall(csp: true);
        var r = Scan(ac);
        // The CSP install writes SHADERS_PATCH=0.2.3 into data_manifest.ini, and that is the
        // version expected back.
        Assert.Equal(new AcInstall.Result(true, ac, 3, 2, 2, "CSP detected", "0.2.3"), r);
    }

    [Fact]
    public void ScanWithoutCspFilesHasNoVersion()
    {
        var r = Scan(Support.AcInstall(csp: false));
        Assert.True(r.Found);
        Assert.Equal("CSP NOT detected", r.Note);
        Assert.Equal("", r.CspVersion);
    }
}
