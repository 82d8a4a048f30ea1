namespace BelneZa.Assistant.Tests;

/// <summary>Settings.Root lives under XDG_DATA_HOME here, which .ci/run points at a new folder.</summary>
public class SettingsTests
{
    private static Settings LoadFrom(string json)
    {
        Directory.CreateDirectory(Settings.Root);
        File.WriteAllText(Path.Combine(Settings.Root, "settings.json"), json);
        return Settings.Load();
    }

    [Fact]
    public void SaveThenLoadGivesTheValuesBack()
    {
        new Settings { Modifiers = 3, Key = 0x48, ProcessName = "UAGame", OverlayOpacity = 0.7, Corner = 2, OverlayScale = 1.2, Threshold = 0.01f }.Save();
        var loaded = Settings.Load();
        Assert.Equal((3u, 0x48u, "UAGame", 0.7, 2, 1.2, 0.01f, 1),
            (loaded.Modifiers, loaded.Key, loaded.ProcessName, loaded.OverlayOpacity, loaded.Corner, loaded.OverlayScale, loaded.Threshold, loaded.AudioDetectionVersion));
    }

    [Fact]
    public void LoadRepairsOutOfRangeValues()
    {
        var repaired = LoadFrom("""{"Corner":9,"OverlayOpacity":0.1,"OverlayScale":5,"Threshold":0.006,"Modifiers":4,"Key":65}""");
        Assert.Equal((3, 0.5, 1.4, 0.001f, 6u, 0x47u), (repaired.Corner, repaired.OverlayOpacity, repaired.OverlayScale, repaired.Threshold, repaired.Modifiers, repaired.Key));
        // The old threshold is replaced only before the version is stamped.
        Assert.Equal(0.006f, LoadFrom("""{"Threshold":0.006,"AudioDetectionVersion":1}""").Threshold);
    }

    [Fact]
    public void BrokenJsonGivesDefaults()
    {
        var loaded = LoadFrom("""{"Corner":2,""");
        Assert.Equal((0, 0.001f), (loaded.Corner, loaded.Threshold));
    }
}
