namespace BelneZa.Assistant.Core;

/// <summary>
/// Conservative silence-bounded sound event detector. Deliberately threshold-gated: only the sound
/// is retained, and it is handed on once it ends.
/// </summary>
public sealed class EventSegmenter(int sampleRate)
{
    public const float DefaultThreshold = 0.001f;
    public event Action? Started;
    public event Action<AudioClip>? Completed;
    public float Threshold { get; set; } = DefaultThreshold;
    private readonly Queue<float> preRoll = [];
    private readonly List<float> episode = [];
    private int quietSamples;
    private bool active;

    public void Push(ReadOnlySpan<float> samples)
    {
        // Blocks are 5 ms long, so 240 samples at 48000 Hz.
        var blockSize = Math.Max(1, sampleRate / 200);
        for (int offset = 0; offset < samples.Length; offset += blockSize)
        {
            var block = samples.Slice(offset, Math.Min(blockSize, samples.Length - offset));
            double square = 0; foreach (var value in block) square += value * value;
            // Hysteresis: continue an already-started sound at a lower level so its quieter
            // tail does not cut the sound apart.
            bool detected = Math.Sqrt(square / block.Length) >= (active ? Threshold * 0.12 : Threshold);
            if (!active)
            {
                if (!detected)
                {
                    foreach (var value in block) preRoll.Enqueue(value);
                    while (preRoll.Count > sampleRate / 5) preRoll.Dequeue();
                    continue;
                }
                active = true;
                foreach (var value in preRoll) episode.Add(value);
                preRoll.Clear(); Started?.Invoke();
            }
            foreach (var value in block) episode.Add(value);
            // This counts consecutive quiet samples; any detected block resets it.
            quietSamples = detected ? 0 : quietSamples + block.Length;
            // A sound ends after 0.35 seconds of quiet or is cut off at 4 seconds.
            if (quietSamples >= sampleRate * 0.35 || episode.Count >= sampleRate * 4) Finish();
        }
    }

    /// <summary>Advances the quiet-tail counter with silent samples while a sound is open.</summary>
    public void PushSilence(int count)
    {
        if (!active) return;
        // Each call adds at most 0.5 seconds, which still exceeds the 0.35-second tail.
        Push(new float[Math.Min(count, sampleRate / 2)]);
    }

    private void Finish()
    {
        var clip = new AudioClip([.. episode], sampleRate);
        // State is reset before the handler runs. Clips shorter than 0.08 seconds are dropped
        // silently.
        episode.Clear(); quietSamples = 0; active = false;
        if (clip.Seconds >= 0.08) Completed?.Invoke(clip);
    }
}
