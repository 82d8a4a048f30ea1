/*
 * Packs recorded recognition episodes into a zip archive for diagnosis. Each clip becomes a
 * numbered WAV entry, and a report.json entry lists, per clip, its entry name, audio facts and
 * match result, plus the process name, threshold and assembly version.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace BelneZa.Assistant.Core;

public sealed record DiagnosticEpisode(AudioClip Clip, MatchResult Result, DateTimeOffset CapturedAt);

public static class RecognitionDiagnostics
{
    public const int Capacity = 24;

    public static void Write(Stream destination, IReadOnlyList<DiagnosticEpisode> episodes, string processName, float threshold)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed at method end,
        // which is when the zip directory is written.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // Names are built once so each WAV entry matches its report row; index 0 gives
        // sound-01.wav. Infinite distances become null because System.Text.Json rejects non-finite
        // doubles by default.
        var entries = episodes.Select((episode, index) => new
        {
            File = $"sound-{index + 1:00}.wav",
            episode.CapturedAt,
            episode.Clip.SampleRate,
            Seconds = episode.Clip.Seconds,
            Match = episode.Result.Group,
            Groups = episode.Result.Groups,
            episode.Result.Method,
            Score = episode.Result.Score,
            Gap = episode.Result.Gap,
            SoundEndSeconds = episode.Result.SoundEndSeconds,
            NeedsConfirmation = episode.Result.NeedsConfirmation,
            Evidence = episode.Result.Evidence,
            Distance = double.IsFinite(episode.Result.Distance) ? (double?)episode.Result.Distance : null,
            episode.Result.Candidates,
        }).ToArray();
        for (var n = 0; n < episodes.Count; n++)
        {
            using var stream = archive.CreateEntry(entries[n].File).Open();
            WaveFiles.Write(stream, episodes[n].Clip);
        }
        using var report = archive.CreateEntry("report.json").Open();
        JsonSerializer.Serialize(report, new
        {
            Version = 1,
            Application = typeof(RecognitionDiagnostics).Assembly.GetName().Version?.ToString(),
            ProcessName = processName,
            Threshold = threshold,
            Sounds = entries,
        }, new JsonSerializerOptions { WriteIndented = true });
    }
}
