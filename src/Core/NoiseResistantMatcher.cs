/*
 * Stores training clips as band-filtered references and scores a new clip against them by sliding
 * cross-correlation done with FFTs. Add resamples to 24 kHz, runs each filter cascade, trims
 * silence and keeps a short opening reference and a full one per band. Classify filters the probe
 * the same way and correlates it with one of the two references of every example. It keeps, per
 * group, the best normalized cosine and the best peak prominence. The cosine ranking decides
 * unless it is weak and the prominence ranking is clearly ahead.
 */
namespace BelneZa.Assistant.Core;

/// <summary>
/// Matches clips against band-pass filtered references by cross-correlation.
/// </summary>
internal sealed class NoiseResistantMatcher
{
    /// <summary>
    /// One array per added clip, laid out as [band0 initial, band0 full, band1 initial, band1
    /// full]; Classify indexes it as band * 2 + (fast ? 0 : 1).
    /// </summary>
    private readonly List<Reference[]> examples = [];
    private const int Rate = 24_000;
    /// <summary>
    /// Each filter is three second-order sections given as b0, b1, b2, a1, a2, applied in series by
    /// Filter.
    /// </summary>
    private static readonly double[][][] Filters =
    [
        [[0.36562145595179030, 0.73124291190358060, 0.36562145595179030, 0.8701382810857201, 0.43777248973664700],
         [1, 0, -1, -0.62398804548002970, -0.31338100405068525],
         [1, -2, 1, -1.95232406306840240, 0.95451842600769740]],

        [[0.32171361041407115, 0, -0.32171361041407115, -0.17149987676435380, -0.25396764647494346],
         [1, 2, 1, 1.22550575660402330, 0.56676473748388620],
         [1, -2, 1, -1.53286048135523780, 0.68716267720214610]]
    ];

    internal int Count => examples.Count;
    internal void Clear() => examples.Clear();

    internal bool Add(string group, AudioClip clip)
    {
        var audio = TemplateClassifier.Resample(clip, Rate);
        // Clips that are empty or peak below 0.0001 are rejected and nothing is stored.
        if (audio.Length == 0 || audio.Max(Math.Abs) < 0.0001f) return false;
        var references = new List<Reference>();
        foreach (var filter in Filters)
        {
        var filtered = Filter(audio, filter);
        var integral = new double[filtered.Length + 1];
        for (var n = 0; n < filtered.Length; n++) integral[n + 1] = integral[n] + filtered[n] * (double)filtered[n];
        var activity = new double[filtered.Length];
        // Energy in a window of up to 240 samples (about 10 ms at 24 kHz) centred on i, read from
        // the prefix sums.
        for (var i = 0; i < activity.Length; i++) activity[i] = integral[Math.Min(filtered.Length, i + 120)] - integral[Math.Max(0, i - 120)];
        var threshold = activity.Max() * 0.015;
        var first = Array.FindIndex(activity, x => x > threshold);
        var last = Array.FindLastIndex(activity, x => x > threshold);
        // Keeps 480 samples (20 ms) of margin around the span above 1.5% of peak activity. If no
        // window exceeds the threshold, for example all-zero filtered audio, first is -1 and
        // nothing is trimmed.
        if (first >= 0) filtered = filtered[Math.Max(0, first - 480)..Math.Min(filtered.Length, last + 480)];
        // The initial reference covers at most 7,200 samples (0.3 s). It still carries the full
        // trimmed length, so match end positions stay comparable between fast and full scoring.
        var initial = filtered[..Math.Min(filtered.Length, 7_200)];
        references.Add(new(group, initial, filtered.Length));
        references.Add(new(group, filtered, filtered.Length));
        }
        examples.Add(references.ToArray());
        return true;
    }

    internal MatchResult Classify(AudioClip clip, CancellationToken token, bool fast, bool streaming)
    {
        token.ThrowIfCancellationRequested();
        // An empty matcher reports false as the third value, unlike the short or quiet probe cases
        // below.
        if (Count == 0) return new(null, double.PositiveInfinity, false);
        var probe = TemplateClassifier.Resample(clip, Rate);
        if (probe.Length < 1_200 || probe.Max(Math.Abs) < 0.0002f) return new(null, double.PositiveInfinity, true);
        // Probes shorter than 12,000 samples (0.5 s) are zero-padded so references up to that
        // length can still be placed.
        if (probe.Length < 12_000) Array.Resize(ref probe, 12_000);

        var cosine = new Dictionary<string, Score>();
        var prominence = new Dictionary<string, Score>();
        for (var band = 0; band < Filters.Length; band++)
        {
            token.ThrowIfCancellationRequested();
            var signal = Filter(probe, Filters[band]);
            var integral = EnergyPrefix(signal);
            // The smallest power of two at least the signal length. Because references are never
            // longer than the signal, circular wrap-around only touches correlation indices below
            // length - 1, which Add never reads.
            var size = 1;
            while (size < signal.Length) size <<= 1;
            var fft = CorrelationFft.For(size);
            var realSignal = new double[size];
            var imaginarySignal = new double[size];
            for (var n = 0; n < signal.Length; n++) realSignal[n] = signal[n];
            fft.Transform(realSignal, imaginarySignal);
            var realProduct = new double[size];
            var imaginaryProduct = new double[size];
            // References longer than the probe or with near-zero energy are skipped; a group with
            // none left gets no score in this band.
            var references = examples.Select(example => example[band * 2 + (fast ? 0 : 1)])
                .Where(r => r.Samples.Length <= signal.Length && r.Energy >= 1e-15).ToArray();
            void Add(Reference reference, double[] correlation, double sign)
            {
                var length = reference.Samples.Length;
                var positions = signal.Length - length + 1;
                var sum = 0.0;
                var squares = 0.0;
                var peak = double.NegativeInfinity;
                var loudest = 0.0;
                var start = 0;
                for (var i = 0; i < positions; i++)
                {
                    // The reference spectrum is time-reversed, so index i + length - 1 holds the
                    // dot product of the reference with signal[i..i + length).
                    var value = sign * correlation[i + length - 1] / size;
                    sum += value;
                    squares += value * value;
                    if (value > peak)
                    {
                        peak = value;
                        start = i;
                    }
                    loudest = Math.Max(loudest, integral[i + length] - integral[i]);
                }
                var mean = sum / positions;
                var deviation = Math.Sqrt(Math.Max(0, squares / positions - mean * mean));
                // Prominence is a z-score: how many standard deviations the best raw correlation
                // lies above the mean over all offsets.
                Update(prominence, new(reference.Group, Math.Max(0, (peak - mean) / Math.Max(deviation, 1e-12)), start, start + reference.FullLength));
                // Windows at or below this energy are skipped so near-silent stretches cannot
                // yield a high cosine from tiny denominators.
                var signalBaseline = Math.Max(loudest * 1e-6, length * 1e-10);
                var normalized = 0.0;
                var candidateStart = 0;
                for (var i = 0; i < positions; i++)
                {
                    var actualEnergy = integral[i + length] - integral[i];
                    if (actualEnergy <= signalBaseline) continue;
                    var value = sign * correlation[i + length - 1] / (size * Math.Sqrt(actualEnergy * reference.Energy));
                    if (value > normalized)
                    {
                        normalized = value;
                        candidateStart = i;
                    }
                }
                // The cosine is clamped to 0..1. Update keeps only each group's best across bands
                // and examples.
                Update(cosine, new(reference.Group, Math.Clamp(normalized, 0, 1), candidateStart, candidateStart + reference.FullLength));
            }
            // References are processed two at a time so one transform serves two correlations.
            for (var pair = 0; pair < references.Length; pair += 2)
            {
                token.ThrowIfCancellationRequested();
                var first = references[pair];
                var second = pair + 1 < references.Length ? references[pair + 1] : null;
                var (firstReal, firstImaginary) = first.Spectrum(size);
                float[] secondReal = null;
                float[] secondImaginary = null;
                if (second != null) (secondReal, secondImaginary) = second.Spectrum(size);
                for (var k = 0; k < size; k++)
                {
                    var realFirst = realSignal[k] * firstReal[k] - imaginarySignal[k] * firstImaginary[k];
                    var imaginaryFirst = realSignal[k] * firstImaginary[k] + imaginarySignal[k] * firstReal[k];
                    var realSecond = secondReal == null ? 0 : realSignal[k] * secondReal[k] - imaginarySignal[k] * secondImaginary[k];
                    var imaginarySecond = secondReal == null ? 0 : realSignal[k] * secondImaginary[k] + imaginarySignal[k] * secondReal[k];
                    // The product is the conjugate of S·(F + iG). After the transform, the real
                    // part holds the first reference's correlation and the imaginary part holds
                    // the negated second one, hence sign -1 in Add.
                    realProduct[k] = realFirst - imaginarySecond;
                    imaginaryProduct[k] = -(imaginaryFirst + realSecond);
                }
                fft.Transform(realProduct, imaginaryProduct);
                Add(first, realProduct, 1);
                if (second != null) Add(second, imaginaryProduct, -1);
            }
        }

        // Ties are broken by ordinal group name so the ranking is deterministic.
        var ranked = cosine.Values.OrderByDescending(x => x.Value).ThenBy(x => x.Group, StringComparer.Ordinal).ToArray();
        var prominent = prominence.Values.OrderByDescending(x => x.Value).ThenBy(x => x.Group, StringComparer.Ordinal).ToArray();
        if (ranked.Length == 0) return new(null, double.PositiveInfinity, true);
        // With a single group the gap is its whole score, for example 0.3 - 0 = 0.3.
        var gap = ranked[0].Value - (ranked.Length > 1 ? ranked[1].Value : 0);
        var prominentGap = prominent[0].Value - (prominent.Length > 1 ? prominent[1].Value : 0);
        var evidence = new CorrelationEvidence(ranked[0].Group, ranked[0].Value, gap, prominent[0].Group, prominent[0].Value, prominentGap);
        // Groups within 0.015 of the top and at least 0.9 all agree. Scores 0.92, 0.91 and 0.5
        // give agreement [A, B] with gap 0.01, which is still confident.
        var agreement = ranked.Where(x => ranked[0].Value - x.Value <= 0.015 && x.Value >= 0.9).Select(x => x.Group).ToArray();
        var confident = ranked[0].Value >= 0.24 && gap >= 0.12;
        var method = "bandpass-cosine";
        if (agreement.Length > 0) confident = true;
        // Prominence takes over only when cosine is not confident, the top z-score is at least 7
        // and leads by 2, and that group's cosine is at least 0.12; every scored group has both
        // entries.
        if (!confident && prominent[0].Value >= 7 && prominentGap >= 2 && cosine[prominent[0].Group].Value >= 0.12)
        {
            ranked = prominent;
            gap = prominentGap;
            method = "bandpass-prominence";
            confident = true;
        }
        if (agreement.Length == 0 && confident) agreement = [ranked[0].Group];
        // In streaming mode, a best match starting within the first 960 samples (40 ms) is
        // withdrawn.
        if (streaming && ranked[0].Start < 960)
        {
            confident = false;
            agreement = [];
        }
        // Both distances fall as scores rise: cosine 0.8 gives 0.2, prominence 9 gives 1 / 10 =
        // 0.1.
        var distance = method == "bandpass-prominence" ? 1 / (1 + ranked[0].Value) : 1 - ranked[0].Value;
        // agreement[0] is safe here because every path that leaves confident true also leaves
        // agreement non-empty. The final flag asks for confirmation on prominence matches, on a
        // top cosine below 0.75, or on a gap below 0.30 with at most one agreeing group.
        return new(confident ? agreement[0] : null, distance, true,
            ranked.Take(3).Select(x => new MatchCandidate(x.Group, method == "bandpass-prominence" ? 1 / (1 + x.Value) : 1 - x.Value)).ToArray(), method, agreement,
            ranked[0].Value, gap, ranked[0].End / (double)Rate, confident && (method != "bandpass-cosine" || ranked[0].Value < .75 || (gap < .30 && agreement.Length <= 1)), evidence);
    }

    /// <summary>
    /// Holds one trimmed, filtered reference and its total energy, with FFT spectra cached per
    /// transform size.
    /// </summary>
    private sealed class Reference
    {
        internal readonly string Group;
        internal readonly float[] Samples;
        internal readonly int FullLength;
        internal readonly double Energy;
        private readonly Dictionary<int, (float[] Real, float[] Imaginary)> spectra = new();
        public Reference(string group, float[] samples, int fullLength)
        {
            Group = group;
            Samples = samples;
            FullLength = fullLength;
            Energy = samples.Sum(x => (double)x * x);
        }

        internal (float[] Real, float[] Imaginary) Spectrum(int size)
        {
            if (spectra.TryGetValue(size, out var spectrum)) return spectrum;
            var real = new double[size];
            var imaginary = new double[size];
            // Samples are stored reversed and zero-padded to size so multiplying spectra yields
            // correlation rather than convolution.
            for (var i = 0; i < Samples.Length; i++) real[i] = Samples[^(i + 1)];
            CorrelationFft.For(size).Transform(real, imaginary);
            spectrum = (Array.ConvertAll(real, x => (float)x), Array.ConvertAll(imaginary, x => (float)x));
            // Spectra are kept as floats to halve memory, and sizes above 65,536 are not cached.
            if (size <= (1 << 16)) spectra[size] = spectrum;
            return spectrum;
        }
    }

    private sealed record Score(string Group, double Value, int Start, int End);
    /// <summary>
    /// Keeps the higher-scoring entry per group; on equal values the first one stays.
    /// </summary>
    private static void Update(Dictionary<string, Score> scores, Score score)
    { if (!scores.TryGetValue(score.Group, out var old) || score.Value > old.Value) scores[score.Group] = score; }

    /// <summary>
    /// Prefix sums of squares: the energy of signal[a..b) is result[b] - result[a].
    /// </summary>
    private static double[] EnergyPrefix(float[] signal)
    {
        var result = new double[signal.Length + 1];
        for (var i = 0; i < signal.Length; i++) result[i + 1] = result[i] + signal[i] * (double)signal[i];
        return result;
    }

    /// <summary>
    /// Runs each section as a transposed direct-form II biquad in double precision. State starts at
    /// zero for every section, so no history is carried between calls.
    /// </summary>
    private static float[] Filter(float[] signal, double[][] sections)
    {
        var values = Array.ConvertAll(signal, x => (double)x);
        foreach (var section in sections)
        {
            var x1 = 0.0;
            var x2 = 0.0;
            for (var n = 0; n < values.Length; n++)
            {
                var input = values[n];
                var output = section[0] * input + x1;
                x1 = section[1] * input - section[3] * output + x2;
                x2 = section[2] * input - section[4] * output;
                values[n] = output;
            }
        }
        return Array.ConvertAll(values, x => (float)x);
    }
}
