/*
 * Hosts the main window of a desktop assistant that keeps its workspace hidden until a signed-in
 * account is confirmed to have access, then captures audio from a chosen process and shows
 * recognized sound groups in an overlay. Timers rescan processes and recheck access, and a global
 * hotkey reaches the window through a window-procedure hook to start a session or show or hide the
 * overlay. Each capture session owns a cancellation source and a generation number, and callbacks
 * from capture and recognition are posted to the dispatcher and run only while that generation is
 * current. Closing hides the window to the tray unless a shutdown was requested, in which case the
 * session is stopped and resources are released before the real close.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using BelneZa.Assistant.Core;
using BelneZa.Assistant.Native;

namespace BelneZa.Assistant;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same id is passed to RegisterHotKey and UnregisterHotKey and compared with the WM_HOTKEY
    /// wParam in WndProc, so all three places must use this constant.
    /// </summary>
    private const int HotkeyId = 18193;
    /// <summary>
    /// Loaded once at construction; later edits change this instance in place and reach disk only
    /// through SaveSettings.
    /// </summary>
    private readonly Settings settings = Settings.Load();
    private readonly OverlayWindow overlay = new();
    private readonly TemplateClassifier classifier = new();
    private readonly IAssistantAccessService access;
    private readonly AssistantUpdateService updates;
    /// <summary>
    /// Refreshes the process list every three seconds, but the tick handler skips the refresh while
    /// a session runs.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer processScan = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Rechecks access with the server every five minutes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer accessScan = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Ticks every second so the remaining-time text stays current and a lapsed access closes the
    /// workspace promptly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer accessExpiry = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly System.Windows.Forms.NotifyIcon tray = new();
    private readonly List<DiagnosticEpisode> diagnosticEpisodes = [];
    private MerchantCatalog? catalog;
    /// <summary>
    /// Non-null while a capture session is active; several handlers treat it as the "running" flag
    /// and refuse edits or imports while it is set.
    /// </summary>
    private CancellationTokenSource? session;
    private Task? sessionTask;
    private AudioClip? lastClip;
    private IntPtr handle;
    /// <summary>
    /// changingProcessSelection is raised while RefreshProcesses assigns the list, so the
    /// SelectionChanged handler records only selections the user makes in manualProcessSelection.
    /// </summary>
    private bool ready, shuttingDown, closed, accessChecking, examplesLoaded, hotkeyRegistered, loginBusy, signingOut, manualProcessSelection, changingProcessSelection;
    /// <summary>
    /// Incremented when a session starts and again by StopAsync; callbacks compare their captured
    /// value with it and drop their work once it differs, so an old session's late dispatcher calls
    /// and cleanup cannot overwrite the state of a newer one.
    /// </summary>
    private int generation;

    /// <summary>
    /// Uses the default access service; the other constructor lets both the access and update
    /// services be supplied.
    /// </summary>
    public MainWindow() : this(new AccessService())
    {
    }

    public MainWindow(IAssistantAccessService access, AssistantUpdateService? updates = null)
    {
        this.access = access;
        this.updates = updates ?? new AssistantUpdateService();
        InitializeComponent();
        // Shows the capture notice in both places only when the OS version resolves to the
        // system-output capture mode.
        if (AudioCaptureCompatibility.Resolve(Environment.OSVersion.Version) == AudioCaptureMode.SystemOutput)
        {
            CaptureCompatibilityNotice.Text = AudioCaptureCompatibility.SystemOutputNotice;
            SettingsCaptureNotice.Text = AudioCaptureCompatibility.SystemOutputNotice;
            CaptureCompatibilityNotice.Visibility = SettingsCaptureNotice.Visibility = Visibility.Visible;
        }
        // The diagnostics tab is taken out of the workspace tab control, so it is not shown among
        // the tabs.
        Workspace.Items.Remove(DiagnosticsTab);
        VersionLabel.Text = $"ЗВУКОВОЙ ПОМОЩНИК · {typeof(App).Assembly.GetName().Version?.ToString(3)}";
        CurrentVersionText.Text = AssistantUpdateService.CurrentVersion;
        // These controls are filled before ready is set at the end of the constructor, so if the
        // assignments raise OverlaySetting_Changed it returns early and does not write back into
        // settings.
        CornerBox.SelectedIndex = settings.Corner;
        OpacitySlider.Value = settings.OverlayOpacity;
        ScaleSlider.Value = settings.OverlayScale;
        HotkeyBox.Text = HotkeyLabel();
        UpdateHotkeyPresentation();
        ProcessesBox.SelectionChanged += (_, _) =>
        {
            // A programmatic selection is ignored here; a user selection sets the flag only when
            // an item, not null, is chosen.
            if (!changingProcessSelection) manualProcessSelection = ProcessesBox.SelectedItem is not null;
        };
        processScan.Tick += (_, _) =>
        {
            // Skips the refresh during a session so the list and selection are not replaced under
            // an active capture.
            if (HasWorkspaceAccess && session is null && !shuttingDown) RefreshProcesses();
        };
        processScan.Start();
        EmailBox.Text = access.Email ?? "";
        UpdateAccountUi();
        // CheckAccessAsync returns at once if another check is in progress or the window is
        // closed, so overlapping ticks do not stack requests.
        accessScan.Tick += async (_, _) => await CheckAccessAsync(stopOnFailure: true);
        accessScan.Start();
        accessExpiry.Tick += async (_, _) =>
        {
            if (closed) return;
            // While access holds, only the subscription text is refreshed each second.
            if (HasWorkspaceAccess)
            {
                UpdateSubscriptionUi();
                return;
            }
            // While the workspace is hidden there is nothing to stop.
            if (Workspace.Visibility != Visibility.Visible) return;
            // Access lost while the workspace was visible: UpdateAccountUi swaps in the gate,
            // hides the overlay and unregisters the hotkey, then a running session is stopped.
            UpdateAccountUi();
            if (session is not null) await StopAsync();
        };
        accessExpiry.Start();
        Activated += async (_, _) =>
        {
            // Rechecks on activation only for a signed-in account without access and with no check
            // or login in progress, so returning to the window after opening the access page
            // triggers a fresh check.
            if (ready && access.IsSignedIn && !HasWorkspaceAccess && !accessChecking && !loginBusy)
                await CheckAccessAsync(stopOnFailure: true);
        };
        // The icon is read from an embedded application resource through a pack URI.
        tray.Icon = new(Application.GetResourceStream(new Uri("pack://application:,,,/BelneZa.Assistant;component/Assets/belneza.ico")).Stream);
        tray.Text = "BELNEZA Ассистент"; tray.Visible = true;
        tray.DoubleClick += (_, _) => RestoreFromTray();
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть BELNEZA", null, (_, _) => RestoreFromTray());
        // shuttingDown is set before Close so OnClosing runs the full shutdown instead of hiding
        // the window to the tray.
        menu.Items.Add("Выход", null, (_, _) => { shuttingDown = true; Close(); });
        tray.ContextMenuStrip = menu;
        // Minimizing hides the window and removes its taskbar button; RestoreFromTray reverses
        // both.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) { Hide(); ShowInTaskbar = false; } };
        SourceInitialized += (_, _) =>
        {
            // The native handle exists only from this point; before it, handle is zero and
            // UpdateAccountUi skips hotkey registration, so the call below registers the hotkey
            // once the handle is available.
            handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(handle)?.AddHook(WndProc);
            UpdateAccountUi();
        };
        Closing += OnClosing;
        ready = true;
        // The first access check runs once the window has loaded.
        Loaded += async (_, _) => await CheckAccessAsync(stopOnFailure: false);
    }

    /// <summary>
    /// Reports no access while sign-out is in progress even if the service still reports access, so
    /// the workspace closes before the logout finishes.
    /// </summary>
    private bool HasWorkspaceAccess => !signingOut && access.IsSignedIn && access.HasAccess;

    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
    }

    private void MainHero_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        var grid = (System.Windows.Controls.Grid)sender;
        // Height follows width at a ratio of 2.16 within 220 to 300: width 540 gives 250, width
        // 400 gives 185 and is raised to 220, width 800 gives about 370 and is capped at 300.
        var targetHeight = Math.Clamp(e.NewSize.Width / 2.16, 220, 300);
        // Heights within half a unit of the target are left as they are, so the height is not
        // reassigned on each resize for a nearly equal value.
        if (Math.Abs(grid.Height - targetHeight) > 0.5) grid.Height = targetHeight;
    }


    private void UpdateAccountUi()
    {
        // One view value drives every gate control below; the workspace is shown and enabled only
        // for the Workspace view, and every other view shows the gate instead.
        var view = AssistantAccessPresentation.Resolve(access.IsSignedIn, HasWorkspaceAccess, accessChecking, access.HasPaidSubscription);
        var workspaceAvailable = view == AssistantAccessView.Workspace;
        Workspace.Visibility = workspaceAvailable ? Visibility.Visible : Visibility.Collapsed;
        Workspace.IsEnabled = workspaceAvailable;
        AccessGate.Visibility = workspaceAvailable ? Visibility.Collapsed : Visibility.Visible;
        GateProgress.Visibility = view == AssistantAccessView.Checking ? Visibility.Visible : Visibility.Collapsed;
        LoginPanel.Visibility = view == AssistantAccessView.SignIn ? Visibility.Visible : Visibility.Collapsed;
        // The get-access action only belongs to the "no active subscription" state.
        GetAccessButton.Visibility = view == AssistantAccessView.Subscription ? Visibility.Visible : Visibility.Collapsed;
        // The account panel is shown for a signed-in account except during the checking view.
        GateAccountPanel.Visibility = access.IsSignedIn && view != AssistantAccessView.Checking
            ? Visibility.Visible : Visibility.Collapsed;
        GateRetryButton.Visibility = view == AssistantAccessView.Unavailable ? Visibility.Visible : Visibility.Collapsed;
        LogoutButton.Visibility = access.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        GateEmail.Text = access.Email ?? "Аккаунт BELNEZA";
        SidebarEmail.Text = access.Email ?? "Аккаунт BELNEZA";
        UpdateSubscriptionUi();
        // The subscription view carries its explanation in the description text, so any leftover
        // status message is cleared.
        if (view == AssistantAccessView.Subscription)
            GateStatus.Text = "";
        (GateTitle.Text, GateDescription.Text) = view switch
        {
            AssistantAccessView.SignIn => ("Войди в BELNEZA", "Все возможности приложения откроются после входа и проверки доступа."),
            AssistantAccessView.Subscription => ("Нужен доступ", "Чтобы пользоваться приложением, активируй доступ на сайте BELNEZA."),
            AssistantAccessView.Unavailable => ("Проверим доступ ещё раз", "Пока не удалось подтвердить доступ. Приложение откроется после успешной проверки."),
            _ => ("Проверяем доступ", "Проверяем аккаунт и подписку BELNEZA.")
        };

        if (workspaceAvailable)
        {
            // Examples and the catalog are loaded only the first time the workspace opens; later
            // openings keep what was loaded.
            if (!examplesLoaded) { ReloadExamples(); examplesLoaded = true; }
            if (ProcessesBox.ItemsSource is null) RefreshProcesses();
            // The hotkey is registered only when the native handle exists and it is not registered
            // yet; a failed registration leaves hotkeyRegistered false and shows a notice.
            if (handle != IntPtr.Zero && !hotkeyRegistered && !RegisterHotkey())
                NoticeText.Text = "Горячая клавиша занята. Выбери другую комбинацию в настройках.";
        }
        else
        {
            // Never leave the capture state on-screen while an unavailable subscription state is shown.
            overlay.Hide();
            // Unregistering while access is missing means the hotkey does nothing on the gate; it
            // is registered again the next time the workspace opens.
            if (hotkeyRegistered)
            {
                WindowInterop.UnregisterHotKey(handle, HotkeyId);
                hotkeyRegistered = false;
            }
        }

    }

    private void UpdateSubscriptionUi()
    {
        // Without access only the sidebar line changes; AccessStatus keeps whatever message was
        // set last.
        if (!HasWorkspaceAccess)
        {
            SidebarAccessUntil.Text = "Доступ не подтверждён";
            return;
        }
        // The description is computed against the current UTC time, so the same expiry yields
        // changing text on each one-second tick.
        var untilText = AssistantAccessPresentation.DescribeSubscription(access.SubscriptionUntil, DateTimeOffset.UtcNow);
        SidebarAccessUntil.Text = untilText;
        AccessStatus.Text = $"{access.Email ?? "Аккаунт"}\n{untilText}";
    }

    private void SetAccessMessage(string message)
    {
        AccessStatus.Text = message;
        GateStatus.Text = message;
    }

    /// <summary>
    /// Runs one access refresh at a time: accessChecking feeds into the view resolution while the
    /// request is pending, and the finally block always clears it and resolves the view again from
    /// the new access state.
    /// </summary>
    private async Task CheckAccessAsync(bool stopOnFailure)
    {
        // Returns immediately when a check is already running or the window has closed.
        if (accessChecking || closed) return;
        if (!access.IsSignedIn)
        {
            SetAccessMessage("");
            UpdateAccountUi();
            return;
        }
        accessChecking = true;
        // With no access yet the gate is redrawn at once so it can reflect the pending check; with
        // access already granted the workspace stays on screen during the background check.
        if (!HasWorkspaceAccess)
        {
            GateStatus.Text = "";
            UpdateAccountUi();
        }
        try
        {
            await access.RefreshAsync();
            SetAccessMessage("");
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException or InvalidDataException or JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException)
        {
            // A timeout is shown as fixed text; every other listed failure shows its own exception
            // message.
            SetAccessMessage(exception is TaskCanceledException
                ? "Проверка заняла слишком много времени. Попробуй ещё раз."
                : exception.Message);
            UpdateAccountUi();
            // Any listed failure stops a running capture, whether or not the access state changed.
            if (session is not null) await StopAsync();
        }
        finally
        {
            accessChecking = false;
            UpdateAccountUi();
        }
    }

    private async void RetryAccess_Click(object sender, RoutedEventArgs e) => await CheckAccessAsync(stopOnFailure: true);

    private void OpenAssistant_Click(object sender, RoutedEventArgs e)
    {
        // Opens the page in the default browser through shell execution; if no handler can start,
        // the address is shown in the gate status instead.
        try { Process.Start(new ProcessStartInfo("https://helper.example/arena-breakout-infinite/assistant") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { GateStatus.Text = "Не удалось открыть браузер. Адрес: https://helper.example/arena-breakout-infinite/assistant"; }
    }

    /// <summary>
    /// The button stays disabled during the check; closed is tested after the await because the
    /// window may have shut down meanwhile.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        DownloadUpdateButton.Visibility = Visibility.Collapsed;
        UpdateStatus.Text = "Проверяем новую версию…";
        try
        {
            var result = await updates.CheckAsync();
            if (closed) return;
            UpdateStatus.Text = result.UpdateAvailable
                ? $"Доступна новая версия {result.LatestVersion}."
                : "У вас самая последняя версия";
            // The download button appears only when a newer version was reported.
            DownloadUpdateButton.Visibility = result.UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidOperationException)
        {
            if (!closed) UpdateStatus.Text = "Не удалось проверить версию. Проверь подключение к интернету и попробуй ещё раз.";
        }
        finally
        {
            if (!closed)
            {
                CheckUpdateButton.IsEnabled = true;
                CheckUpdateButton.Content = "Проверить ещё раз";
            }
        }
    }

    private void OpenUpdatePage_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://helper.example/arena-breakout-infinite/assistant") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { UpdateStatus.Text = "Не удалось открыть браузер. Адрес: https://helper.example/arena-breakout-infinite/assistant"; }
    }

    /// <summary>
    /// The failure message goes to the workspace notice or to the gate status, depending on which
    /// of them is currently shown.
    /// </summary>
    private void OpenTelegram_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://t.me/helper_example") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            var message = "Не удалось открыть Telegram. Адрес: https://t.me/helper_example";
            if (HasWorkspaceAccess) NoticeText.Text = message;
            else GateStatus.Text = message;
        }
    }

    private async void RequestCode_Click(object sender, RoutedEventArgs e)
    {
        RequestCodeButton.IsEnabled = false;
        // loginBusy stops the Activated handler from starting an access check while the code
        // request is pending.
        loginBusy = true;
        try
        {
            await access.RequestCodeAsync(EmailBox.Text);
            CodePanel.Visibility = Visibility.Visible;
            RequestCodeButton.Content = "Отправить код ещё раз";
            SetAccessMessage("Код отправлен. Введи шесть цифр из письма.");
            CodeBox.Focus();
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            SetAccessMessage(exception.Message);
        }
        finally
        {
            RequestCodeButton.IsEnabled = true;
            loginBusy = false;
        }
    }

    /// <summary>
    /// Verifies the code first and then runs a full access check, so the workspace opens only after
    /// access is confirmed; the finally block resolves the view again whether the login succeeded
    /// or not.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        RequestCodeButton.IsEnabled = false;
        loginBusy = true;
        try
        {
            await access.VerifyCodeAsync(CodeBox.Text);
            CodeBox.Clear();
            await CheckAccessAsync(stopOnFailure: false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            SetAccessMessage(exception.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
            RequestCodeButton.IsEnabled = true;
            loginBusy = false;
            UpdateAccountUi();
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Set before any await so HasWorkspaceAccess turns false and the workspace hides
        // immediately.
        signingOut = true;
        UpdateAccountUi();
        try
        {
            // A running session is stopped before the stored sign-in is removed.
            if (session is not null) await StopAsync();
            await access.LogoutAsync();
            CodePanel.Visibility = Visibility.Collapsed;
            CodeBox.Clear();
            RequestCodeButton.Content = "Получить код для входа";
            SetAccessMessage("Войди в аккаунт BELNEZA, чтобы открыть приложение.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetAccessMessage("Не удалось удалить сохранённый вход: " + exception.Message);
        }
        finally
        {
            signingOut = false;
            UpdateAccountUi();
        }
    }

    private void OpenAccountTab_Click(object sender, RoutedEventArgs e)
    {
        AccountTab.IsSelected = true;
    }

    private void OpenHotkeySettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsTab.IsSelected = true;
        // Posting at background priority runs the focus after the settings tab has loaded and laid
        // out its content, which is when the box can be scrolled into view and focused.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() =>
            {
                HotkeyBox.BringIntoView();
                HotkeyBox.Focus();
            }));
    }

    private void OpenAccount_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://helper.example/account") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { AccessStatus.Text = "Не удалось открыть браузер. Адрес: https://helper.example/account"; }
    }

    /// <summary>
    /// Builds the label in the fixed order Ctrl, Shift, Alt, key: modifiers Control and Alt with
    /// the F8 virtual key give "Ctrl+Alt+F8".
    /// </summary>
    private string HotkeyLabel() =>
        $"{((settings.Modifiers & WindowInterop.MOD_CONTROL) != 0 ? "Ctrl+" : "")}{((settings.Modifiers & WindowInterop.MOD_SHIFT) != 0 ? "Shift+" : "")}{((settings.Modifiers & WindowInterop.MOD_ALT) != 0 ? "Alt+" : "")}{System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)settings.Key)}";

    private void UpdateHotkeyPresentation()
    {
        var label = HotkeyLabel();
        // The header form spaces and upper-cases the label, so "Ctrl+Alt+F8" becomes "CTRL + ALT +
        // F8"; the overlay gets the plain label.
        MainHotkey.Text = label.Replace("+", " + ").ToUpperInvariant();
        overlay.Configure(settings, label);
    }

    /// <summary>
    /// MOD_NOREPEAT keeps a held key combination from sending repeated WM_HOTKEY messages; the
    /// call's result is stored as the registration state.
    /// </summary>
    private bool RegisterHotkey() => hotkeyRegistered = WindowInterop.RegisterHotKey(handle, HotkeyId, settings.Modifiers | WindowInterop.MOD_NOREPEAT, settings.Key);

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
    {
        // Only this window's hotkey id is marked handled; the toggle is started without awaiting
        // because the hook must return at once.
        if (msg == WindowInterop.WM_HOTKEY && w.ToInt32() == HotkeyId)
        {
            handled = true;
            _ = ToggleOverlayAsync();
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// With no session the hotkey starts one; during a session it only shows or hides the overlay
    /// and leaves capture running.
    /// </summary>
    private async Task ToggleOverlayAsync()
    {
        if (!HasWorkspaceAccess || shuttingDown || !ToggleButton.IsEnabled) return;
        if (session is null) await ToggleAsync();
        else if (overlay.IsVisible) overlay.Hide();
        else overlay.Show();
    }

    private void RefreshProcesses()
    {
        var selected = ProcessesBox.SelectedItem as ProcessChoice;
        var choices = new List<ProcessChoice>();
        // Each Process object is disposed after reading; the process itself and processes without
        // a main window are skipped, and processes that exit or deny access during the read are
        // skipped through the filtered catch.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
                try
                {
                    if (process.Id == Environment.ProcessId || process.MainWindowHandle == IntPtr.Zero) continue;
                    choices.Add(new ProcessChoice(process.Id, process.ProcessName, $"{process.MainWindowTitle} · {process.ProcessName} ({process.Id})"));
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        var items = choices.OrderBy(x => x.Label).ToList();
        // Prefers a process with an exact fixed name, then one whose name contains a fixed
        // fragment, both compared without regard to case.
        var game = items.FirstOrDefault(x => x.Name.Equals("UAGame", StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault(x => x.Name.Contains("ArenaBreakout", StringComparison.OrdinalIgnoreCase));
        var previous = selected is null ? null : items.FirstOrDefault(x => x.Id == selected.Id);
        // A manual choice is kept only while a process with the same id is still listed; once it
        // is gone the flag is cleared and automatic selection resumes.
        if (manualProcessSelection && previous is null) manualProcessSelection = false;
        // Automatic order: the game match, then the previously selected id, then the process name
        // saved in settings; if none matches the selection becomes null.
        var selectedChoice = manualProcessSelection
            ? previous
            : game ?? previous ?? items.FirstOrDefault(x => x.Name.Equals(settings.ProcessName, StringComparison.OrdinalIgnoreCase));
        // Raised so the SelectionChanged events from the two assignments below are not taken as a
        // user choice.
        changingProcessSelection = true;
        try
        {
            ProcessesBox.ItemsSource = items;
            ProcessesBox.SelectedItem = selectedChoice;
        }
        finally { changingProcessSelection = false; }
    }
    private void RefreshProcesses_Click(object sender, RoutedEventArgs e) => RefreshProcesses();
    private async void Toggle_Click(object sender, RoutedEventArgs e) => await ToggleAsync();

    private async Task ToggleAsync()
    {
        if (shuttingDown || !ToggleButton.IsEnabled) return;
        // A running session is stopped instead; starting a new one requires a fresh access check
        // first.
        if (session is not null) { await StopAsync(); return; }
        if (accessChecking) return;
        await CheckAccessAsync(stopOnFailure: false);
        if (!HasWorkspaceAccess)
        {
            UpdateAccountUi();
            return;
        }
        RefreshProcesses();
        var process = ProcessesBox.SelectedItem as ProcessChoice;
        if (process is null) { NoticeText.Text = "Не удалось найти Arena Breakout: Infinite. Запусти игру или выбери её вручную в настройках."; return; }
        // The chosen name is stored in settings, where RefreshProcesses uses it as the last
        // fallback.
        settings.ProcessName = process.Name;
        lastClip = null; SaveExampleButton.IsEnabled = false;
        diagnosticEpisodes.Clear(); ExportDiagnosticsButton.IsEnabled = false;
        overlay.SetCandidates([]);
        // The source, generation and token are copied to locals so every closure below keeps
        // checking its own session even after the fields change.
        session = new CancellationTokenSource();
        var current = session;
        var currentGeneration = ++generation;
        var token = current.Token;
        var pending = new AudioAnalysisQueue();
        var capture = new ProcessAudioCapture(AudioCaptureMode.Automatic);
        var selection = new RecognitionSelection();
        var clock = Stopwatch.StartNew();
        // Starts at the minimum value so the first result passes the ordering check in the
        // recognition loop.
        var lastAcceptedCapture = TimeSpan.MinValue;
        // Each analysis window is queued with the session clock's time of arrival, which later
        // anchors the sound end time.
        capture.AnalysisReady += clip => pending.AddWindow(clip, clock.Elapsed);
        capture.EpisodeCompleted += clip => Run(() => lastClip = clip);
        long lastLevelUpdate = 0;
        capture.Samples += samples =>
        {
            // Level updates are throttled to one per 200 ms of session time.
            if (clock.ElapsedMilliseconds - lastLevelUpdate < 200) return;
            lastLevelUpdate = clock.ElapsedMilliseconds;
            var peak = samples.Length == 0 ? 0 : samples.Max(Math.Abs);
            Run(() =>
            {
                overlay.SetAudioLevel(peak);
                // Levels are shown in decibels of the peak: a peak of 0.05 gives about -26 dB and
                // counts as a signal, while a peak below 0.0001, which is -80 dB, is shown as
                // silence.
                AudioLevelText.Text = peak < 0.0001f ? "Входящий звук: тишина"
                    : $"Входящий звук: {20 * Math.Log10(peak):F0} дБ · {(peak < 0.01f ? "очень тихий" : "сигнал есть")}";
            });
        };
        overlay.Configure(settings, HotkeyLabel());
        overlay.SetStatus("Слушаем звуки…", (classifier.Count == 0) ? "Каталог звуков не загружен" : "Ожидаю звук предмета");
        overlay.SetListening(true); overlay.Show();
        CurrentState.Text = "Слушаем звуки"; ToggleButton.Content = "Выключить"; NoticeText.Text = ""; AudioLevelText.Text = "Входящий звук: ожидаю сигнал"; SetEditing(false);

        // Runs for the whole capture session; capturing continues underneath this loop.
        async Task RecognitionLoopAsync()
        {
            while (!token.IsCancellationRequested)
            {
                var input = await pending.TakeAsync(token);
                var clip = input.Clip;
                // Keeps the first analysed clip as the last clip only if none is set yet, so a
                // clip is available for saving before any episode completes.
                Run(() => lastClip ??= clip);
                var result = classifier.Classify(clip, token, fast: true, streaming: true);
                Run(() =>
                {
                    // The queue time marks the end of the clip, so the sound end is the queue time
                    // minus the clip length plus the end offset: queued at 10.0 s with a 2.0 s
                    // clip and an end at 1.5 s gives 9.5 s.
                    var soundEndTime = result.SoundEndSeconds is { } endSeconds
                        ? input.CapturedAt - TimeSpan.FromSeconds(clip.Seconds) + TimeSpan.FromSeconds(endSeconds)
                        : (TimeSpan?)null;
                    // A result older than the last accepted one, or one the selection refuses,
                    // changes nothing; the overlay goes back to waiting only when nothing is
                    // currently selected.
                    if (input.CapturedAt < lastAcceptedCapture || !selection.TryAccept(result, input.CapturedAt, soundEndTime))
                    {
                        if (selection.Current is null)
                        {
                            overlay.SetStatus("Слушаем звуки…", "Ожидаю звук предмета");
                            CurrentState.Text = "Слушаем звуки";
                        }
                        return;
                    }
                    lastAcceptedCapture = input.CapturedAt;

                    // Uses the result's group list when present, otherwise its single group; with
                    // no catalog loaded there are no groups and no candidates.
                    var groups = catalog?.Groups.Where(group => (result.Groups ?? [result.Group]).Contains(group.Label)).ToArray() ?? [];
                    var candidates = MerchantSizeGroups.Create(groups);
                    overlay.SetStatus("Слушаем звуки…", groups.Length == 0 ? "Ожидаю звук предмета" : "");
                    overlay.SetCandidates(candidates);
                    // A recognition is reported only when at least one candidate is shown.
                    if (candidates.Length > 0) access.ReportRecognition();
                    CurrentState.Text = "Слушаем звуки";
                });
            }
        }

        async Task RunSessionAsync()
        {
            // Recognition runs beside capture; if the token is already cancelled the task ends as
            // cancelled, which the catch below absorbs.
            var recognitionTask = Task.Run(RecognitionLoopAsync, token);
            try
            {
                await capture.RunAsync(process.Id, settings.Threshold, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                if (currentGeneration == generation) NoticeText.Text = "Не удалось продолжить считывание: " + exception.Message;
            }
            finally
            {
                // Cancel first to stop a pending TakeAsync, then let the loop finish its current item.
                await current.CancelAsync();
                try { await recognitionTask; }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    if (currentGeneration == generation) NoticeText.Text = "Ошибка обработки: " + exception.Message;
                }

                // Disposed only after the loop has finished, so no TakeAsync is still waiting on
                // the queue.
                pending.Dispose();
                // When StopAsync has already bumped the generation it performs this reset itself
                // after awaiting the task, so the reset runs once per stop.
                if (currentGeneration == generation)
                {
                    session = null;
                    SetStopped();
                }
                current.Dispose();
            }
        }

        // Started from the UI thread, so the awaits in RunSessionAsync resume on the dispatcher
        // and the notice and session updates run there.
        sessionTask = RunSessionAsync();

        void Run(Action action)
        {
            // Posts the action to the dispatcher and drops it once this session is cancelled or
            // replaced.
            Dispatcher.BeginInvoke(() =>
            {
                if (!token.IsCancellationRequested && currentGeneration == generation)
                    action();
            });
        }
    }
    /// <summary>
    /// Disables the toggle against re-entry, bumps the generation so pending callbacks and the
    /// session's own cleanup skip their UI work, cancels, then awaits the session task so capture
    /// and recognition have ended before the UI is reset.
    /// </summary>
    private async Task StopAsync()
    {
        var current = session;
        if (current is null) return;
        ToggleButton.IsEnabled = false;
        generation++;
        overlay.SetListening(false);
        overlay.Hide();
        await current.CancelAsync();
        if (sessionTask is not null) await sessionTask;
        session = null;
        SetStopped();
        ToggleButton.IsEnabled = true;
    }
    private void SetEditing(bool enabled)
    {
        ProcessesBox.IsEnabled = enabled;
        RefreshButton.IsEnabled = enabled;
        ImportButton.IsEnabled = enabled;
        GroupNameBox.IsEnabled = enabled;
        // Saving is enabled only when a clip exists, and export only when episodes were collected.
        SaveExampleButton.IsEnabled = enabled && lastClip is not null;
        ExportDiagnosticsButton.IsEnabled = enabled && diagnosticEpisodes.Count > 0;
    }
    private void SetStopped()
    {
        overlay.SetListening(false);
        overlay.Hide();
        CurrentState.Text = "Выключено"; AudioLevelText.Text = "Входящий звук: считывание выключено"; ToggleButton.Content = "Включить считывание"; SetEditing(true);
    }

    private void HotkeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        e.Handled = true;
        if (!HasWorkspaceAccess) return;
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Pressing a modifier alone is ignored, so the combination is read when the non-modifier
        // key arrives.
        if (key is System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt or System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift) return;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Because && binds tighter than ||, this rejects a combination with neither Ctrl nor Alt,
        // any combination with the Windows key, and F12.
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) == false && modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) == false || modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows) || key == System.Windows.Input.Key.F12) { NoticeText.Text = "Используй Ctrl или Alt вместе с другой клавишей (кроме F12)."; return; }
        var oldModifiers = settings.Modifiers; var oldKey = settings.Key;
        // The current hotkey is released before the new one is tried; if the new one is taken, the
        // old values are restored and registered again.
        WindowInterop.UnregisterHotKey(handle, HotkeyId);
        // Ctrl+Shift+K, for example, stores the Control and Shift flags and the virtual key of K.
        settings.Modifiers = (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) ? WindowInterop.MOD_CONTROL : 0U) | (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ? WindowInterop.MOD_SHIFT : 0U) | (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt) ? WindowInterop.MOD_ALT : 0U);
        settings.Key = (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        if (!RegisterHotkey()) { settings.Modifiers = oldModifiers; settings.Key = oldKey; RegisterHotkey(); NoticeText.Text = "Комбинация занята. Предыдущая сохранена."; }
        else NoticeText.Text = "Горячая клавиша сохранена.";
        HotkeyBox.Text = HotkeyLabel(); UpdateHotkeyPresentation(); SaveSettings();
    }

    private void OverlaySetting_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored until the constructor has finished and while access is missing.
        if (!ready || !HasWorkspaceAccess) return;
        // A SelectedIndex of -1 when nothing is selected is stored as corner 0.
        settings.Corner = Math.Max(0, CornerBox.SelectedIndex);
        settings.OverlayOpacity = OpacitySlider.Value;
        settings.OverlayScale = ScaleSlider.Value;
        overlay.Configure(settings, HotkeyLabel());
        SaveSettings();
    }

    private string? GroupFolder()
    {
        // With a catalog, the name must resolve through it or null is returned; without a catalog
        // the trimmed text is used as it is.
        var name = GroupNameBox.Text.Trim(); var resolved = catalog?.ResolveGroupName(name) ?? (catalog is null ? name : null);
        if (resolved is null) { NoticeText.Text = "Не нашёл такой предмет в каталоге. Введи название предмета или номер его звуковой группы."; return null; }
        // The name becomes a folder name, so it must be 1 to 60 characters, not "." or "..",
        // contain no invalid file name characters and not end with a dot.
        if (resolved.Length is < 1 or > 60 || resolved is "." or ".." || resolved.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || resolved.EndsWith('.'))
        { NoticeText.Text = "Введи название группы до 60 символов без специальных знаков."; return null; }
        var folder = Path.Combine(Settings.ExamplesRoot, resolved); Directory.CreateDirectory(folder);
        // The resolved name is written back so the box shows the group the examples were stored
        // under.
        GroupNameBox.Text = resolved;
        return folder;
    }
    private void ReloadExamples()
    {
        try
        {
            catalog = MerchantCatalog.Load();
            var messages = new List<string>();
            // Reference sounds from the catalog folder are loaded only when the catalog exists;
            // user examples are always loaded, with names resolved through the catalog when it is
            // present.
            if (catalog is not null) messages.AddRange(classifier.Load(Path.Combine(MerchantCatalog.Root, "Sounds")));
            messages.AddRange(classifier.Load(Settings.ExamplesRoot, catalog is null, "*.wav", catalog is null ? null : name => catalog.ResolveGroupName(name), true));
            ExamplesSummary.Text = classifier.Count == 0 ? "Нет примеров. Добавь записи групп предметов." : $"Каталог helper.example: {catalog?.Groups.Length ?? 0} групп · {classifier.Count} эталонов и своих записей. Качество в игре ещё проверяется.";
            // Only the first loader message is shown.
            if (messages.Count > 0) NoticeText.Text = messages[0];
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { NoticeText.Text = exception.Message; }
    }
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!HasWorkspaceAccess || session is not null) return;
        try
        {
            var folder = GroupFolder(); if (folder is null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Записи звуков (*.wav)|*.wav", Multiselect = true };
            if (dialog.ShowDialog(this) != true) return;
            // Each chosen file is read as wave audio and written again under a random name in the
            // group folder; a failure stops the remaining files.
            foreach (var file in dialog.FileNames)
            {
                var clip = WaveFiles.Read(file);
                WaveFiles.Write(Path.Combine(folder, $"{Guid.NewGuid():N}.wav"), clip);
            }
            NoticeText.Text = "Примеры добавлены.";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { NoticeText.Text = exception.Message; }
        // Reloads after both success and a caught failure, but not when the folder was rejected or
        // the dialog was cancelled, since those return earlier.
        ReloadExamples();
    }
    private void SaveExample_Click(object sender, RoutedEventArgs e)
    {
        if (!HasWorkspaceAccess || session is not null || lastClip is null) return;
        try
        {
            var folder = GroupFolder(); if (folder is null) return;
            // A timestamp and a random suffix keep repeated saves from overwriting one another.
            WaveFiles.Write(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav"), lastClip);
            NoticeText.Text = "Последний звуковой эпизод сохранён как пример указанной группы.";
            ReloadExamples();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { NoticeText.Text = exception.Message; }
    }
    private void SaveSettings()
    {
        try { settings.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { NoticeText.Text = "Настройки не сохранены: " + exception.Message; }
    }

    private void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (!HasWorkspaceAccess || session is not null || diagnosticEpisodes.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Диагностика BELNEZA (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"belneza-sounds-{DateTime.Now:yyyyMMdd-HHmmss}.zip"
        };
        if (dialog.ShowDialog(this) is not true) return;
        try
        {
            using var output = File.Create(dialog.FileName);
            // The stream is disposed at the end of the try block, including when writing fails.
            RecognitionDiagnostics.Write(output, diagnosticEpisodes, settings.ProcessName, settings.Threshold);
            NoticeText.Text = $"Диагностика сохранена: {diagnosticEpisodes.Count} звуков и результаты. Файл: {dialog.FileName}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            NoticeText.Text = "Не удалось сохранить диагностику: " + exception.Message;
        }
    }
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closed) return;
        // Without a shutdown request closing only hides the window to the tray.
        if (!shuttingDown) { e.Cancel = true; Hide(); ShowInTaskbar = false; return; }
        // The close is always cancelled first because cleanup must be awaited; the final Close
        // re-enters this handler, returns at the first guard without cancelling, and the window
        // then closes.
        e.Cancel = true;
        // Timers stop first so no tick starts a refresh or check during the shutdown.
        processScan.Stop(); accessScan.Stop(); accessExpiry.Stop();
        await StopAsync(); WindowInterop.UnregisterHotKey(handle, HotkeyId); SaveSettings(); overlay.Close(); access.Dispose(); updates.Dispose(); tray.Visible = false; tray.Dispose(); closed = true; Close();
    }
    /// <summary>
    /// ToString returns the label so the process list shows it.
    /// </summary>
    private sealed record ProcessChoice(int Id, string Name, string Label)
    { public override string ToString() => Label; }
}
