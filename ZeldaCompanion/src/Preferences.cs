/*
 * Holds the launcher's own preferences and persists them as a JSON file under the data folder,
 * with Load and Save as the only paths to disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZeldaCompanion;

internal sealed class Preferences
{
    public string PlayerName { get; set; } = "Player";
    public bool ShareTools { get; set; } = true;
    public bool ShowNames { get; set; } = true;
    public int Look { get; set; }
    public bool SharedCombat { get; set; }
    public string LastCampaignId { get; set; } = "";

    private static string PathName => Path.Combine(Install.Data, "launcher-preferences.json");

    /// <summary>
    /// Any failure, such as a missing file or invalid JSON, and a file holding JSON null, yields
    /// defaults; properties absent from the file keep their initializer values.
    /// </summary>
    public static Preferences Load()
    {
        try { return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(PathName)) ?? new Preferences(); }
        catch { return new Preferences(); }
    }

    /// <summary>
    /// Creates the folder first and replaces the whole file on each call.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Install.Data);
        File.WriteAllText(PathName, JsonSerializer.Serialize(this));
    }
}
