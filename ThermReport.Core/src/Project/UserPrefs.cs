using System.Text.Json;

namespace ThermReport.Core.Project;

/// <summary>User preferences (author/org, recent files, theme) persisted to a small JSON file in the user's application data folder.</summary>
public sealed class UserPrefs
{
    public string Author { get; set; } = "";
    public string Organisation { get; set; } = "";
    public List<string> Recent { get; set; } = new();
    public string Theme { get; set; } = "light"; // light | dark
    /// <summary>Whether the crosshair tool stays active after a click (false = one-shot).</summary>
    public bool CrosshairAlways { get; set; }
    /// <summary>Saved user materials (persisted across sessions).</summary>
    public List<ThermReport.Core.Drawing.JMaterial> Materials { get; set; } = new();
    /// <summary>Saved 1D line/point elements (columns, cladding, pipes) reusable across projects.</summary>
    public List<OneDElement> OneD { get; set; } = new();
    /// <summary>User-configured folder holding EPW weather files for simulation.</summary>
    public string WeatherFolder { get; set; } = "";

    public static void Remember(string phpp)
    {
        var p = Load();
        // Removes any earlier entry for the same path, ignoring case, so reopening a file moves it
        // to the top instead of listing it twice.
        p.Recent.RemoveAll(x => string.Equals(x, phpp, StringComparison.OrdinalIgnoreCase));
        p.Recent.Insert(0, phpp);
        // Keeps at most ten entries; the newest is at index 0, so the oldest ones beyond the tenth
        // are dropped.
        if (p.Recent.Count > 10) p.Recent.RemoveRange(10, p.Recent.Count - 10);
        p.Save();
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LANVITOR Junction", "prefs.json");

    public static UserPrefs Load()
    {
        try
        {
            // A JSON null deserializes to null and is replaced by defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserPrefs>(File.ReadAllText(FilePath)) ?? new UserPrefs()
                : new UserPrefs();
        }
        catch { return new UserPrefs(); }
    }

    public void Save()
    {
        // Creates the settings folder on first save; writing would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
