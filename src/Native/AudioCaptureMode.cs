namespace BelneZa.Assistant.Native;

/// <summary>
/// Automatic picks by Windows build: the game's process tree where supported, else the default
/// output device.
/// </summary>
public enum AudioCaptureMode
{
    Automatic,
    SystemOutput,
    GameProcess
}
