/*
 * ContinuousAudioAnalyzer keeps the latest 1.2 seconds of pushed samples in a ring buffer and,
 * every quarter second of input, copies them out oldest-first and raises Ready unless the copy is
 * near-silent. CorrelationFft caches one plan per size, holding bit-reversal indices and twiddle
 * factors, and Transform runs an in-place forward FFT on separate real and imaginary arrays whose
 * length equals the plan size.
 */
using System.Collections.Concurrent;

namespace BelneZa.Assistant.Core;

/// <summary>
/// Produces overlapping search windows from continuous playback. Bounded buffer, no event store.
/// </summary>
public sealed class ContinuousAudioAnalyzer(int sampleRate)
{
    public event Action<AudioClip>? Ready;
    /// <summary>
    /// Integer math gives 1.2 seconds of samples, e.g. 48000 * 6 / 5 = 57600.
    /// </summary>
    private readonly float[] buffer = new float[sampleRate * 6 / 5];
    /// <summary>
    /// write is the next slot, count is the number of filled slots (capped at the buffer length),
    /// and sinceLast counts samples since the last window.
    /// </summary>
    private int write, count, sinceLast;

    public void Push(ReadOnlySpan<float> samples)
    {
        foreach (var value in samples)
        {
            buffer[write] = value; write = (write + 1) % buffer.Length; count = Math.Min(count + 1, buffer.Length);
            // A window is emitted every sampleRate / 4 samples, e.g. 12000 at 48000 Hz, so full
            // windows overlap by 0.95 seconds.
            if (++sinceLast < sampleRate / 4) continue;
            sinceLast = 0;
            var clip = new float[count];
            // Adding buffer.Length keeps the index non-negative; once the buffer is full, start
            // equals write.
            var start = (write - count + buffer.Length) % buffer.Length;
            for (int i = 0; i < count; i++) clip[i] = buffer[(start + i) % buffer.Length];
            // Each handler call gets a fresh array.
            if (clip.Any(x => Math.Abs(x) >= 0.0001f)) Ready?.Invoke(new(clip, sampleRate));
        }
    }
}

/// <summary>
/// Reusable iterative radix-2 FFT. The bit-reversal layout and twiddles are computed once per size and shared.
/// </summary>
internal sealed class CorrelationFft
{
    private static readonly ConcurrentDictionary<int, CorrelationFft> plans = new();
    private readonly int[] reverse;
    private readonly double[] cosine, sine;

    internal static CorrelationFft For(int size) => plans.GetOrAdd(size, n => new(n));

    private CorrelationFft(int size)
    {
        reverse = new int[size]; // first entry stays 0 by definition of bit-reversal at n = 0
        // The low bit of i becomes the top bit and the rest comes from reverse[i >> 1]; for size
        // 8, reverse[1] = 4 and reverse[3] = 2 | 4 = 6.
        for (int i = 1; i < size; i++) reverse[i] = (reverse[i >> 1] >> 1) | ((i & 1) * (size >> 1));
        cosine = new double[size / 2]; sine = new double[size / 2];
        for (int i = 0; i < cosine.Length; i++)
        {
            // The negative angle gives the forward transform's twiddles.
            cosine[i] = Math.Cos(-2 * Math.PI * i / size);
            sine[i] = Math.Sin(-2 * Math.PI * i / size);
        }
    }

    internal void Transform(double[] real, double[] imaginary)
    {
        var size = real.Length;
        for (int i = 0; i < size; i++)
        {
            var bit = reverse[i];
            // Swapping only when bit > i exchanges each pair once.
            if (bit > i) (real[i], real[bit], imaginary[i], imaginary[bit]) = (real[bit], real[i], imaginary[bit], imaginary[i]);
        }
        for (int length = 2; length <= size; length <<= 1)
        {
            // stride maps this stage's twiddle index onto the full-size table.
            var half = length >> 1; var stride = size / length;
            for (int start = 0; start < size; start += length)
                for (int offset = 0, twiddle = 0; offset < half; offset++, twiddle += stride)
                {
                    var a = start + offset; var b = a + half;
                    var tr = real[b] * cosine[twiddle] - imaginary[b] * sine[twiddle];
                    var ti = real[b] * sine[twiddle] + imaginary[b] * cosine[twiddle];
                    real[b] = real[a] - tr; imaginary[b] = imaginary[a] - ti;
                    real[a] += tr; imaginary[a] += ti;
                }
        }
    }
}
