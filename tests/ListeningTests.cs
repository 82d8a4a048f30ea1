using BelneZa.Assistant.Core;
using BelneZa.Assistant.Native;

namespace BelneZa.Assistant.Tests;

public class ListeningTests
{
    /// <summary>
    /// The recognition loop of MainWindow, run over a stream that holds the two shipped sounds
    /// three seconds apart.
    /// </summary>
    [Fact]
    public async Task ShippedSoundsShowTheirCatalogItemsInOrder()
    {
        var catalog = MerchantCatalog.Load()!;
        var classifier = new TemplateClassifier();
        Assert.Empty(classifier.Load(Path.Combine(MerchantCatalog.Root, "Sounds"), true, "*.wav", null, false));
        const int rate = ProcessAudioCapture.SampleRate;
        var random = new Random(7);
        var stream = new float[rate * 8];
        for (var i = 0; i < stream.Length; i++) stream[i] = (float)(random.NextDouble() - 0.5) * 0.004f;
        void Mix(string group, double at)
        {
            var sound = WaveFiles.Read(Directory.GetFiles(Path.Combine(MerchantCatalog.Root, "Sounds", group))[0]);
            for (var i = 0; i < sound.Samples.Length; i++) stream[(int)(at * rate) + i] += sound.Samples[i] * 0.8f;
        }
        Mix("Gem Necklace", 1.3);
        Mix("EEG", 4.6);

        var analyzer = new ContinuousAudioAnalyzer(rate);
        using var pending = new AudioAnalysisQueue();
        var selection = new RecognitionSelection();
        var lastAcceptedCapture = TimeSpan.MinValue;
        var now = TimeSpan.Zero;
        var windows = 0;
        analyzer.Ready += clip => { pending.AddWindow(clip, now); windows++; };
        var shown = new List<string>();
        for (var offset = 0; offset < stream.Length; offset += rate / 100)
        {
            now = TimeSpan.FromSeconds((offset + rate / 100) / (double)rate);
            analyzer.Push(stream.AsSpan(offset, rate / 100));
            if (windows == 0) continue;
            windows = 0;
            var input = await pending.TakeAsync(CancellationToken.None);
            var clip = input.Clip;
            var result = classifier.Classify(clip, CancellationToken.None, fast: true, streaming: true);
            var soundEndTime = result.SoundEndSeconds is { } endSeconds
                ? input.CapturedAt - TimeSpan.FromSeconds(clip.Seconds) + TimeSpan.FromSeconds(endSeconds)
                : (TimeSpan?)null;
            if (input.CapturedAt < lastAcceptedCapture || !selection.TryAccept(result, input.CapturedAt, soundEndTime)) continue;
            lastAcceptedCapture = input.CapturedAt;
            var groups = catalog.Groups.Where(group => (result.Groups ?? [result.Group]).Contains(group.Label)).ToArray();
            shown.AddRange(MerchantSizeGroups.Create(groups).SelectMany(size => size.Items).Select(item => item.Name));
        }
        Assert.Equal(["Gem Necklace", "EEG", "EEG Cable"], shown);
    }

    /// <summary>Own recordings, loaded as ReloadExamples loads them when a catalog exists.</summary>
    [Fact]
    public void OwnRecordingFoldersJoinCatalogGroupsByName()
    {
        var catalog = MerchantCatalog.Load()!;
        var root = Directory.CreateTempSubdirectory().FullName;
        var beep = WaveFiles.Read(Path.Combine(MerchantCatalog.Root, "Sounds", "EEG", "eeg.wav"));
        foreach (var folder in new[] { "бусы", "Unknown" })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            WaveFiles.Write(Path.Combine(root, folder, "take.wav"), beep);
        }
        var classifier = new TemplateClassifier();
        var warnings = classifier.Load(root, false, "*.wav", name => catalog.ResolveGroupName(name), true);
        Assert.Equal(["Папка «Unknown» не связана с группой каталога."], warnings);
        Assert.Equal(1, classifier.Count);
        Assert.Equal("Gem Necklace", classifier.Classify(beep).Group);
    }
}
