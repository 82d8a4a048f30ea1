using BelneZa.Assistant.Core;

namespace BelneZa.Assistant.Tests;

public class WaveFilesTests
{
    [Fact]
    public void WriteThenReadGivesTheSamplesBack()
    {
        var clip = new AudioClip(Enumerable.Range(0, 800).Select(i => (float)Math.Sin(i / 10.0) * 0.9f).ToArray(), 8000);
        using var stream = new MemoryStream();
        WaveFiles.Write(stream, clip);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, stream.ToArray());
        var read = WaveFiles.Read(path);
        Assert.Equal(8000, read.SampleRate);
        Assert.Equal(clip.Samples, read.Samples, (a, b) => Math.Abs(a - b) <= 2 / 32768f);
    }

    [Theory]
    [InlineData(false, 800)]
    [InlineData(true, 399)]
    public void UnusableFileIsRefused(bool riff, int samples)
    {
        var path = Path.GetTempFileName();
        WaveFiles.Write(path, new AudioClip(new float[samples], 8000));
        if (!riff) File.WriteAllBytes(path, [.. "JUNK"u8, .. File.ReadAllBytes(path)[4..]]);
        Assert.Throws<InvalidDataException>(() => WaveFiles.Read(path));
    }

    [Fact]
    public void BrokenExampleIsReportedAndTheOthersLoad()
    {
        var folder = Directory.CreateTempSubdirectory().CreateSubdirectory("EEG").FullName;
        File.Copy(Path.Combine(MerchantCatalog.Root, "Sounds", "EEG", "eeg.wav"), Path.Combine(folder, "good.wav"));
        File.WriteAllText(Path.Combine(folder, "broken.wav"), "RIFF");
        var classifier = new TemplateClassifier();
        var warnings = classifier.Load(Path.GetDirectoryName(folder)!);
        Assert.StartsWith("broken.wav: ", Assert.Single(warnings));
        Assert.Equal(1, classifier.Count);
    }
}

public class EventSegmenterTests
{
    [Fact]
    public void LoudBurstThenQuietEndsOneUtteranceWithItsPreRoll()
    {
        var segmenter = new EventSegmenter(8000);
        var clips = new List<AudioClip>();
        segmenter.Completed += clips.Add;
        segmenter.Push(new float[4000]);
        segmenter.Push(Enumerable.Repeat(0.1f, 1600).ToArray());
        segmenter.Push(new float[4000]);
        // 0.2 s of pre-roll, the 0.2 s burst and the 0.35 s quiet tail.
        var clip = Assert.Single(clips);
        Assert.Equal(1600 + 1600 + 2800, clip.Samples.Length);
        Assert.Equal((0f, 0.1f), (clip.Samples[1599], clip.Samples[1600]));
    }
}

public class AudioAnalysisQueueTests
{
    [Fact]
    public async Task NewerWindowReplacesTheWaitingOne()
    {
        using var queue = new AudioAnalysisQueue();
        var older = new AudioClip([0.1f], 8000);
        var newer = new AudioClip([0.2f], 8000);
        queue.AddWindow(older, TimeSpan.FromSeconds(1));
        queue.AddWindow(newer, TimeSpan.FromSeconds(2));
        Assert.Same(newer, (await queue.TakeAsync(CancellationToken.None)).Clip);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.TakeAsync(timeout.Token));
    }
}
