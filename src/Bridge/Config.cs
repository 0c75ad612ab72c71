/*
 * Persists user settings as JSON in a CalsaVia folder under the roaming application data
 * directory. Load returns defaults when the file is absent, unreadable or deserializes to null.
 */
using System.IO;
using System.Text.Json;

namespace CalsaVia.Bridge;

public class Config
{
    public string AcRootOverride { get; set; } = "";
    public string PlayerName { get; set; } = "";

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalsaVia");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static Config Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
        }
        catch { }
        return new Config();
    }

    public void Save()
    {
        // Creating the folder first lets the first save succeed when it does not exist yet.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
