/*
 * Holds user preferences stored as indented JSON in settings.json under the per-user local
 * application data folder. Load reads and clamps the values, falling back to defaults when the
 * file is missing, unreadable or malformed; Save writes a temporary file and moves it over the
 * target.
 */
using System.IO;
using System.Text.Json;
using BelneZa.Assistant.Core;

namespace BelneZa.Assistant;

public sealed class Settings
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BELNEZA", "Assistant");
    public static string ExamplesRoot { get; } = Path.Combine(Root, "Examples");
    /// <summary>
    /// Load resets this and Key together when the key is zero or neither of the two lowest bits is
    /// set.
    /// </summary>
    public uint Modifiers { get; set; } = 6;
    public uint Key { get; set; } = 0x47; // G
    public string ProcessName { get; set; } = "";
    public double OverlayOpacity { get; set; } = 0.92;
    /// <summary>
    /// Clamped to 0 to 3 by Load.
    /// </summary>
    public int Corner { get; set; }
    public double OverlayScale { get; set; } = 1.0;
    public float Threshold { get; set; } = EventSegmenter.DefaultThreshold;
    public int AudioDetectionVersion { get; set; }

    public static Settings Load()
    {
        try
        {
            // A JSON null literal also gives defaults.
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Root, "settings.json"))) ?? new Settings();
            settings.Corner = Math.Clamp(settings.Corner, 0, 3);
            settings.OverlayOpacity = double.IsFinite(settings.OverlayOpacity)
                ? Math.Clamp(settings.OverlayOpacity, 0.5, 1.0) : 0.92;
            settings.OverlayScale = double.IsFinite(settings.OverlayScale)
                ? Math.Clamp(settings.OverlayScale, 0.8, 1.4) : 1.0;
            // Automatic migration for installations using the previous quiet threshold.
            if (settings.AudioDetectionVersion == 0 && settings.Threshold == 0.006f)
            {
                settings.Threshold = EventSegmenter.DefaultThreshold;
            }
            settings.AudioDetectionVersion = 1;
            // Clamped after the migration, so migrated values are range-checked too.
            settings.Threshold = float.IsFinite(settings.Threshold)
                ? Math.Clamp(settings.Threshold, 0.001f, 0.04f)
                : EventSegmenter.DefaultThreshold;
            if (settings.Key == 0 || (settings.Modifiers & 3) == 0)
            {
                settings.Key = 0x47;
                settings.Modifiers = 6;
            }
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Root);
        var target = Path.Combine(Root, "settings.json");
        File.WriteAllText(target + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Overwrites any existing file, so a failed write leaves only the .tmp file damaged.
        File.Move(target + ".tmp", target, true);
    }
}
