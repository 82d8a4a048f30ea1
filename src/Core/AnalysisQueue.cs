namespace BelneZa.Assistant.Core;

public sealed record AnalysisItem(AudioClip Clip, TimeSpan CapturedAt, bool IsEpisode);

/// <summary>
/// Sound may enter the search window many times per second. The latest snapshot supersedes an older one,
/// while an explicit episode must survive long enough to judge it; never queue every captured window.
/// </summary>
public sealed class AudioAnalysisQueue : IDisposable
{
    public const int WindowCapacity = 1, EpisodeCapacity = 4;
    private readonly Queue<AnalysisItem> windows = [], episodes = [];
    /// <summary>
    /// The count always equals the items held in both queues, so a successful wait guarantees one
    /// can be dequeued.
    /// </summary>
    private readonly SemaphoreSlim available = new(0);
    private readonly object gate = new();

    public void AddWindow(AudioClip clip, TimeSpan capturedAt)
    {
        lock (gate)
        {
            // Replacing the oldest window keeps the item count unchanged, so no release is due.
            if (windows.Count == WindowCapacity) windows.Dequeue();
            else available.Release();
            windows.Enqueue(new(clip, capturedAt, false));
        }
    }

    public void AddEpisode(AudioClip clip, TimeSpan capturedAt)
    {
        lock (gate)
        {
            // A full episode queue drops its oldest episode rather than blocking the caller.
            if (episodes.Count == EpisodeCapacity) episodes.Dequeue();
            else available.Release();
            episodes.Enqueue(new(clip, capturedAt, true));
        }
    }

    public async Task<AnalysisItem> TakeAsync(CancellationToken token)
    {
        await available.WaitAsync(token);
        // Episodes are always served before windows; the semaphore ensures windows is non-empty
        // when episodes is empty.
        lock (gate) return episodes.Count > 0 ? episodes.Dequeue() : windows.Dequeue();
    }

    public void Dispose() => available.Dispose();
}
