/*
 * Picks a WASAPI loopback mode from the Windows build, then on a background task opens either a
 * process-loopback client for the game's process tree or the default render device. It requests
 * 16-bit stereo PCM and turns each packet into mono floats. Each block is raised through Samples,
 * fed to an EventSegmenter that reports episode start and completion, and fed to a
 * ContinuousAudioAnalyzer only while AnalysisReady has subscribers. The loop wakes on the audio
 * event or after 60 ms, ends on cancellation, fails when the game exits, and feeds silence after
 * gaps. COM objects and the activation buffer are released in one finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BelneZa.Assistant.Core;

namespace BelneZa.Assistant.Native;

public static class AudioCaptureCompatibility
{
    /// <summary>
    /// Text shown to the user when capture falls back to the whole default output device rather
    /// than one process.
    /// </summary>
    public const string SystemOutputNotice =
        "Windows 10: экспериментальный режим. Считывается весь звук устройства вывода Windows " +
        "по умолчанию, включая Discord, музыку и браузер. Приглуши лишние приложения и выбери " +
        "для игры это же устройство. После смены наушников или колонок выключи и снова включи " +
        "считывание.";

    /// <summary>
    /// Builds below 15063 throw, 15063 up to 20347 get SystemOutput, and 20348 or newer get
    /// GameProcess; for example build 19045 maps to SystemOutput.
    /// </summary>
    public static AudioCaptureMode Resolve(Version windowsVersion)
    {
        if (windowsVersion < new Version(10, 0, 15063))
            throw new PlatformNotSupportedException(
                "Нужна Windows 10 версии 1703 или новее, 64 бита. Для проверки рекомендуем Windows 10 22H2.");
        // Per-process capture is used only on build 20348 and newer; older
        // builds capture the default output device.
        if (windowsVersion < new Version(10, 0, 20348))
            return AudioCaptureMode.SystemOutput;
        return AudioCaptureMode.GameProcess;
    }
}

/// Captures game audio via WASAPI loopback (of the game's process tree or of
/// the default output device) and segments it into sound events by amplitude.
public sealed class ProcessAudioCapture
{
    /// <summary>
    /// Used both in the requested wave format and by the segmenter and analyzer, so all sample
    /// counts below are at 44.1 kHz.
    /// </summary>
    public const int SampleRate = 44100;
    public AudioCaptureMode Mode { get; }
    /// <summary>
    /// Every event is raised from the capture task started by RunAsync, not from the caller's
    /// thread.
    /// </summary>
    public event Action? StreamStarted;
    public event Action<float[]>? Samples;
    public event Action? EpisodeStarted;
    public event Action<AudioClip>? EpisodeCompleted;
    public event Action<AudioClip>? AnalysisReady;

    /// <summary>
    /// Resolve runs even for an explicit mode, so builds below 15063 throw regardless; an explicit
    /// GameProcess on a build below 20348 also throws.
    /// </summary>
    public ProcessAudioCapture(AudioCaptureMode mode = AudioCaptureMode.Automatic)
    {
        var detected = AudioCaptureCompatibility.Resolve(Environment.OSVersion.Version);
        Mode = mode == AudioCaptureMode.Automatic ? detected : mode;
        if (Mode is not (AudioCaptureMode.SystemOutput or AudioCaptureMode.GameProcess))
            throw new ArgumentOutOfRangeException(nameof(mode));
        if (Mode == AudioCaptureMode.GameProcess && detected != AudioCaptureMode.GameProcess)
            throw new PlatformNotSupportedException(
                "Для захвата звука отдельной игры нужна Windows со сборкой 20348 или новее.");
    }

    public Task RunAsync(int processId, float threshold, CancellationToken token)
    {
        // Passing the token to Task.Run means an already cancelled token never starts Run;
        // exceptions from Run fault the returned task.
        return Task.Run(() => Run(processId, threshold, token), token);
    }

    private void Run(int processId, float threshold, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The process handle is used only to detect the game exiting; it is checked in both modes.
        using var targetProcess = Process.GetProcessById(processId);
        var callback = new ActivationCallback();
        // Each native resource starts null or zero so the finally block releases only what was
        // actually created.
        IntPtr paramsBuffer = IntPtr.Zero;
        IActivateAudioInterfaceAsyncOperation? operation = null;
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        IAudioClient? client = null;
        IAudioCaptureClient? capture = null;
        // Signalled by the audio client whenever captured data is ready, through SetEventHandle
        // below.
        using var audioEvent = new AutoResetEvent(false);
        try
        {
            var iid = typeof(IAudioClient).GUID;
            if (Mode == AudioCaptureMode.GameProcess)
            {
                // AUDIOCLIENT_ACTIVATION_PARAMS: process loopback that includes
                // the target process and its process tree.
                paramsBuffer = Marshal.AllocHGlobal(12);
                // Fields at offsets 0, 4 and 8 of the 12-byte structure; the size must match the
                // PropVariant Size below.
                Marshal.WriteInt32(paramsBuffer, 0, 1);
                Marshal.WriteInt32(paramsBuffer, 4, processId);
                Marshal.WriteInt32(paramsBuffer, 8, 0);
                var prop = new AudioInterop.PropVariant
                {
                    Type = 65, // VT_BLOB
                    Size = 12,
                    Data = paramsBuffer
                };
                // Activation completes asynchronously on a COM thread and reports through the
                // callback, not through the returned operation.
                Marshal.ThrowExceptionForHR(AudioInterop.ActivateAudioInterfaceAsync(
                    "VAD\\Process_Loopback", in iid, in prop, callback, out operation));
                // Blocks this task until ActivateCompleted runs; GetResult rethrows any activation
                // failure stored there.
                callback.Completed.Task.GetAwaiter().GetResult();
                client = (IAudioClient)callback.Activated!;
            }
            else
            {
                // Older builds cannot isolate a process: capture the default
                // output device instead.
                enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
                var hr = enumerator.GetDefaultAudioEndpoint(
                    AudioInterop.DataFlow.Render,
                    AudioInterop.Role.Console,
                    out device);
                // A failed lookup, such as no output device, becomes an IOException with a
                // user-facing message and the HRESULT exception as inner.
                if (hr < 0)
                    throw new IOException(
                        "Не найдено устройство вывода звука Windows. Подключи наушники или колонки " +
                        "и выбери их устройством по умолчанию.", Marshal.GetExceptionForHR(hr));
                Marshal.ThrowExceptionForHR(device.Activate(
                    in iid, AudioInterop.ClsctxAll, IntPtr.Zero, out var defaultObject));
                client = (IAudioClient)defaultObject;
            }
            // Checked after activation, which can take a while, so a cancel before stream setup
            // skips initialization.
            token.ThrowIfCancellationRequested();

            // Request 16-bit stereo PCM and let Windows convert the mix format.
            var format = new AudioInterop.WaveFormat
            {
                Tag = 1, Channels = 2, SampleRate = SampleRate,
                Bits = 16, BlockAlign = 4, BytesPerSecond = SampleRate * 4
            };
            // With the loopback flag the client records what is rendered; the auto-convert flag
            // lets the fixed 16-bit stereo format above be accepted whatever the device mix format
            // is.
            Marshal.ThrowExceptionForHR(client.Initialize(
                AudioClientShareMode.Shared,
                AudioInterop.StreamFlagLoopback | AudioInterop.StreamFlagEventCallback |
                AudioInterop.StreamFlagAutoConvertPcm,
                0, 0, in format, IntPtr.Zero));
            // The event-callback flag needs a handle registered before Start, otherwise the client
            // never signals audioEvent.
            Marshal.ThrowExceptionForHR(client.SetEventHandle(audioEvent.SafeWaitHandle.DangerousGetHandle()));
            var captureIid = typeof(IAudioCaptureClient).GUID;
            Marshal.ThrowExceptionForHR(client.GetService(in captureIid, out var captureObject));
            capture = (IAudioCaptureClient)captureObject;
            var segmenter = new EventSegmenter(SampleRate) { Threshold = threshold };
            // The lambdas read the events at raise time, so handlers added after Run starts still
            // receive episodes.
            segmenter.Started += () => EpisodeStarted?.Invoke();
            segmenter.Completed += clip => EpisodeCompleted?.Invoke(clip);
            var analyzer = new ContinuousAudioAnalyzer(SampleRate);
            analyzer.Ready += clip => AnalysisReady?.Invoke(clip);
            Marshal.ThrowExceptionForHR(client.Start());
            // Raised only after Start succeeds, so listeners can treat it as the stream being
            // live.
            StreamStarted?.Invoke();

            // WaitAny returns 1 on cancellation and a timeout value after 60 ms, so the
            // process-exit and silence checks still run when no audio arrives.
            var handles = new WaitHandle[] { audioEvent, token.WaitHandle };
            var lastInputTicks = Stopwatch.GetTimestamp();
            while (!token.IsCancellationRequested)
            {
                if (WaitHandle.WaitAny(handles, 60) == 1) break;
                if (targetProcess.HasExited)
                    throw new IOException("Игра закрылась. Выберите запущенную игру и включите помощник снова.");
                var produced = false;
                // Drains every queued packet before waiting again; a zero packet size means the
                // buffer is empty.
                while (!token.IsCancellationRequested)
                {
                    Marshal.ThrowExceptionForHR(capture.GetNextPacketSize(out var packetFrames));
                    if (packetFrames == 0) break;
                    Marshal.ThrowExceptionForHR(capture.GetBuffer(
                        out var data, out var framesRead, out var flags,
                        out _, out _));
                    try
                    {
                        // When the silent flag is set the data is not read and the block stays all
                        // zeros.
                        var samples = new float[framesRead];
                        if ((flags & AudioInterop.BufferSilent) == 0)
                        {
                            var shorts = new short[framesRead * 2];
                            Marshal.Copy(data, shorts, 0, shorts.Length);
                            for (var i = 0; i < samples.Length; i++)
                                samples[i] = (shorts[i * 2] + shorts[i * 2 + 1]) / 65536f;
                        }
                        Samples?.Invoke(samples);
                        segmenter.Push(samples);
                        if (AnalysisReady is not null) analyzer.Push(samples);
                        produced = true;
                    }
                    finally
                    {
                        // In finally so the buffer is returned even if a handler throws; the
                        // released frame count must equal the count from GetBuffer.
                        Marshal.ThrowExceptionForHR(capture.ReleaseBuffer(framesRead));
                    }
                }
                // After 80 ms without packets, feed silence so an open
                // episode can close.
                if (produced)
                {
                    lastInputTicks = Stopwatch.GetTimestamp();
                }
                else if (Stopwatch.GetElapsedTime(lastInputTicks).TotalMilliseconds >= 80)
                {
                    // 44100 * 60 / 1000 = 2646 samples, matching the 60 ms wait timeout.
                    segmenter.PushSilence(SampleRate * 60 / 1000);
                    if (AnalysisReady is not null)
                        analyzer.Push(new float[SampleRate * 60 / 1000]);
                }
            }
        }
        catch (COMException ex) when (Mode == AudioCaptureMode.SystemOutput)
        {
            throw new IOException(
                $"Не удалось считать звук устройства вывода Windows (0x{ex.HResult:X8}). " +
                "Проверь устройство по умолчанию и выключи/включи считывание. Закрой программы, " +
                "использующие устройство в монопольном режиме.", ex);
        }
        finally
        {
            // Client may be null when activation failed, in which case there is nothing to stop.
            client?.Stop();
            if (capture is not null)
                Marshal.ReleaseComObject(capture);
            if (client is not null)
                Marshal.ReleaseComObject(client);
            if (operation is not null)
                Marshal.ReleaseComObject(operation);
            if (device is not null)
                Marshal.ReleaseComObject(device);
            if (enumerator is not null)
                Marshal.ReleaseComObject(enumerator);
            if (paramsBuffer != IntPtr.Zero)
                Marshal.FreeHGlobal(paramsBuffer);
            // Keeps the callback reachable until here, since native code holds it during
            // activation.
            GC.KeepAlive(callback);
        }
    }

    /// <summary>
    /// Completion handler passed to ActivateAudioInterfaceAsync; IAgileObject lets it be called
    /// from any COM apartment.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class ActivationCallback : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations are not run inline on the COM thread that calls ActivateCompleted.
        /// </summary>
        public TaskCompletionSource Completed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public object? Activated { get; private set; }

        /// <summary>
        /// Returns success to COM in every case; failures are stored in Completed and surface when
        /// Run waits on it.
        /// </summary>
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                // The outer HRESULT is for the query itself, the inner hr for the activation
                // result.
                Marshal.ThrowExceptionForHR(operation.GetActivateResult(out var hr, out var raw));
                Marshal.ThrowExceptionForHR(hr);
                Activated = raw;
                Completed.TrySetResult();
            }
            catch (Exception ex)
            {
                Completed.TrySetException(ex);
            }
            return 0;
        }
    }
}
