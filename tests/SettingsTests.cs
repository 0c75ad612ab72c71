/*
 * Checks that settings survive separate load-and-save rounds and that an unreadable settings file
 * loads as empty defaults.
 */
using CalsaVia.Bridge;
using Xunit;

namespace CalsaVia.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        // setAcRoot and setName: load, set, save; getSettings: load.
        var cfg = Config.Load();
        cfg.AcRootOverride = "/games/ac";
        cfg.Save();
        // Reloading before the second change checks that saving one field keeps the other.
        cfg = Config.Load();
        cfg.PlayerName = "Tsuchiya";
        cfg.Save();

        var back = Config.Load();
        Assert.Equal("/games/ac", back.AcRootOverride);
        Assert.Equal("Tsuchiya", back.PlayerName);
    }

    [Fact]
    public void MalformedSettingsLoadAsDefaults()
    {
        new Config { PlayerName = "x" }.Save();
        // Saving first creates the settings file under the XDG_CONFIG_HOME that Support set, and
        // it is then overwritten with bad JSON.
        File.WriteAllText(Path.Combine(Support.Root, "config", "CalsaVia", "settings.json"), "{ not json");

        var cfg = Config.Load();
        Assert.Equal("", cfg.AcRootOverride);
        Assert.Equal("", cfg.PlayerName);
    }
}
