/*
 * Loads labelled WAV examples into one shared matcher and classifies clips by delegating to it.
 * The records carry the matcher's verdict, its ranked candidates and its correlation evidence.
 * Load walks group folders in sorted order and can trim each example before adding it. Bad or
 * empty files become warnings rather than aborting the whole load. Resample converts a clip to
 * another rate with windowed-sinc kernels that are cached per rate pair.
 */
using System.Collections.Concurrent;
using System.IO;

namespace BelneZa.Assistant.Core;

public sealed record MatchCandidate(string Group, double Distance);

/// <summary>Обобщения одного результата корреляции: по косинусу и по пику.</summary>
public sealed record CorrelationEvidence(string CosineGroup, double CosineScore, double CosineGap,
    string PeakGroup, double PeakScore, double PeakGap);

public sealed record MatchResult(string? Group, double Distance, bool HasExamples,
    IReadOnlyList<MatchCandidate>? Candidates = null, string Method = "correlation",
    IReadOnlyList<string>? Groups = null, double Score = 0, double Gap = 0,
    double? SoundEndSeconds = null, bool NeedsConfirmation = false, CorrelationEvidence? Evidence = null);

public sealed class TemplateClassifier
{
    private readonly NoiseResistantMatcher matcher = new();

    public int Count => matcher.Count;

    /// <summary>Загружает до 300 WAV. Группа определяется по имени папки.</summary>
    public IReadOnlyList<string> Load(string root, bool clear = true, string pattern = "*.wav",
        Func<string, string?>? resolveGroup = null, bool trimExamples = false)
    {
        // With clear set to false, examples already in the matcher count toward the 300 limit
        // below.
        if (clear)
            matcher.Clear();
        var warnings = new List<string>();
        Directory.CreateDirectory(root);
        foreach (var directory in Directory.EnumerateDirectories(root).Order())
        {
            string folder = Path.GetFileName(directory);
            // Without a resolver the folder name is the group; with one, a null answer makes the
            // folder unmapped, and it is skipped with a warning.
            string? group = resolveGroup?.Invoke(folder) ?? (resolveGroup is null ? folder : null);
            if (group is null)
            {
                warnings.Add($"Папка «{folder}» не связана с группой каталога.");
                continue;
            }
            foreach (string path in Directory.EnumerateFiles(directory, pattern).Order())
            {
                // The limit is checked before each file, so loading stops at the first file past
                // 300 and leaves any remaining folders unread.
                if (Count >= 300) { warnings.Add("Загружены первые 300 примеров."); return warnings; }
                try
                {
                    var clip = WaveFiles.Read(path);
                    if (trimExamples)
                        clip = TrimExample(clip);
                    if (!matcher.Add(group, clip))
                        warnings.Add($"{Path.GetFileName(path)}: нет различимого звука.");
                }
                catch (Exception exception) when (
                    exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                {
                    // Один повреждённый/полуперезаписанный файл не должен скрывать весь каталог.
                    warnings.Add($"{Path.GetFileName(path)}: {exception.Message}");
                }
            }
        }
        return warnings;
    }

    public MatchResult Classify(AudioClip clip, CancellationToken cancellationToken = default,
        bool fast = true, bool streaming = false) =>
        matcher.Classify(clip, cancellationToken, fast, streaming);

    /// <summary>Обрезает тишину вокруг звука, оставляя небольшой запас.</summary>
    private static AudioClip TrimExample(AudioClip clip)
    {
        // Frames are 10 ms long (SampleRate / 100), and each level is the frame's RMS; the last
        // frame may be shorter.
        int size = Math.Max(1, clip.SampleRate / 100);
        var levels = new double[(clip.Samples.Length + size - 1) / size];
        for (int index = 0; index < levels.Length; index++)
        {
            int start = index * size, stop = Math.Min(start + size, clip.Samples.Length);
            double energy = 0;
            for (int i = start; i < stop; i++) energy += clip.Samples[i] * clip.Samples[i];
            levels[index] = Math.Sqrt(energy / (stop - start));
        }
        if (levels.Length == 0) return clip;
        // The median frame level estimates the background. With a median of 0.01 and a peak of
        // 0.5, the threshold is max(0.025, 0.06) = 0.06.
        double background = levels.Order().ElementAt(levels.Length / 2);
        double threshold = Math.Max(background * 2.5, levels.Max() * 0.12);
        int first = Array.FindIndex(levels, level => level > threshold);
        int last = Array.FindLastIndex(levels, level => level > threshold);
        // A fully silent clip gives a threshold of 0, so no frame exceeds it and the clip is
        // returned unchanged.
        if (first < 0 || last < first) return clip;
        // Запас позволяет фильтру распознавания оценить фон; слишком длинный «хвост»
        // уже учат следующим ударом.
        int begin = Math.Max(0, first * size - clip.SampleRate / 10);
        // The clip keeps 100 ms before the first loud frame and 200 ms after the last one. If the
        // result would be shorter than 100 ms, the original clip is kept.
        int end = Math.Min(clip.Samples.Length, (last + 1) * size + clip.SampleRate / 5);
        return end - begin < clip.SampleRate / 10 ? clip
            : new AudioClip(clip.Samples[begin..end], clip.SampleRate);
    }

    internal static float[] Resample(AudioClip clip, int rate)
    {
        // When the rates already match, the source array itself is returned, not a copy.
        if (clip.SampleRate == rate) return clip.Samples;
        var kernels = ResampleKernels.GetOrAdd((clip.SampleRate, rate), rates =>
        {
            // When downsampling, the cutoff scales with the rate ratio to suppress aliasing; for
            // 48000 to 16000 Hz it is 0.45 / 3 = 0.15 cycles per source sample.
            double cutoff = 0.45 * Math.Min(1, (double)rates.Item2 / rates.Item1);
            // There are 256 fractional-offset phases of 64 taps each, tapered by a Hann window.
            return Enumerable.Range(0, 256).Select(phase =>
            {
                var kernel = new float[64];
                double sum = 0;
                for (int tap = 0; tap < kernel.Length; tap++)
                {
                    double distance = tap - 32 + 1 - phase / 256.0;
                    double sinc = Math.Abs(distance) < 1e-10
                        ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * distance) / (Math.PI * distance);
                    kernel[tap] = (float)(sinc * (0.5 + 0.5 * Math.Cos(Math.PI * distance / 32)));
                    sum += kernel[tap];
                }
                // Each kernel is normalised so its taps sum to 1, which keeps a constant signal at
                // its level.
                for (int tap = 0; tap < kernel.Length; tap++) kernel[tap] /= (float)sum;
                return kernel;
            }).ToArray();
        });
        // The multiplication uses long so that long clips cannot overflow int before the division.
        var output = new float[(int)((long)clip.Samples.Length * rate / clip.SampleRate)];
        for (int index = 0; index < output.Length; index++)
        {
            double position = index * (double)clip.SampleRate / rate;
            int first = (int)position;
            // The phase is the fractional part of the source position quantised to 1/256; it is
            // clamped so rounding cannot index past 255.
            float[] kernel = kernels[Math.Min(255, (int)((position - first) * 256))];
            double sample = 0;
            for (int tap = 0; tap < kernel.Length; tap++)
            {
                int source = first + tap - 32 + 1;
                // Taps that fall outside the clip are skipped, which treats the signal as zero
                // beyond its edges.
                if ((uint)source < (uint)clip.Samples.Length)
                    sample += clip.Samples[source] * kernel[tap];
            }
            output[index] = (float)sample;
        }
        return output;
    }
    private static readonly ConcurrentDictionary<(int Source, int Target), float[][]> ResampleKernels = new();
}
