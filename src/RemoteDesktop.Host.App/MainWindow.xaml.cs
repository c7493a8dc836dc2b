/*
 * Runs the host's main window. On load it reads the saved config, or asks for one through a
 * settings dialog, and probes for an encoder if none is cached. It then builds a HostRuntime,
 * subscribes to its events and starts it without awaiting. Runtime events are marshalled through
 * the Dispatcher into status, session, stats and password-warning updates. A saved settings change
 * queues a restart that disposes the old runtime and builds a new one, and chained restarts run
 * one at a time. Closing or minimizing only hides the window, while ShutdownRuntime cancels the
 * shared token and disposes the runtime.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using RemoteDesktop.Host.Core;
using RemoteDesktop.Host.Core.Encode;
using RemoteDesktop.Host.Core.Local;

namespace RemoteDesktop.Host.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a config has loaded, and null again during a restart between disposing the old
    /// runtime and building the new one.
    /// </summary>
    private HostRuntime? _runtime;
    private HostConfig? _config;
    /// <summary>
    /// One token for the window's whole life, handed to every runtime started here. Once it is
    /// cancelled, ObserveStartAsync stops reporting start failures.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only while a settings dialog is open, so a second request activates that dialog instead
    /// of opening another.
    /// </summary>
    private SettingsWindow? _settings;
    /// <summary>
    /// Tail of the restart chain. It starts completed, so the first queued restart runs at once.
    /// </summary>
    private Task _restarts = Task.CompletedTask;
    /// <summary>
    /// Set when an existing config file failed to load. OpenSettings tells the dialog about it only
    /// while _config is still null.
    /// </summary>
    private bool _configUnreadable;

    public MainWindow()
    {
        InitializeComponent();
        // Field initializers have already run, so _cooldownUntil is MinValue and this also hides
        // the warning banner and disables Disconnect.
        ApplySession(null); // nobody connected yet
        // The native handle exists only from SourceInitialized onward, so the title-bar change
        // waits for that event.
        SourceInitialized += (_, _) => DarkTitleBar.TryApply(new WindowInteropHelper(this).Handle);
        Loaded += OnLoaded;
        // Every 30 seconds the session line is repainted, so any time shown in it stays current.
        _sessionTicker.Tick += (_, _) => RefreshSessionText();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // If this throws (an unreadable file or a cancelled first-run dialog), _config stays
            // null and no runtime is built; Settings can still be opened from the status shown.
            _config = await LoadOrCreateConfigAsync();
            HostIdText.Text = _config.HostId;
            TampilkanAlamatLokal(_config);
            _runtime = new HostRuntime(_config);
            WireRuntime(_runtime);
            _ = ObserveStartAsync(_runtime, ex => "Gagal memulai: " + ex.Message);
        }
        catch (Exception ex)
        {
            ApplyStatus("Gagal memulai: " + ex.Message);
        }
    }

    // StartAsync runs as long as the runtime does, so it is awaited apart from the
    // caller; a failure in it (a LAN port already taken) still reaches the window.
    private async Task ObserveStartAsync(HostRuntime runtime, Func<Exception, string> failureStatus)
    {
        try
        {
            // After ShutdownRuntime cancels the token, the filter lets the exception pass into the
            // discarded task instead of showing a failure while the host is closing.
            await runtime.StartAsync(_cts.Token);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            ApplyStatus(failureStatus(ex));
        }
    }

    /// <summary>
    /// ShowDialog blocks, so on first run the window waits here until the user saves or cancels.
    /// </summary>
    private async Task<HostConfig> LoadOrCreateConfigAsync()
    {
        string configPath = HostConfig.DefaultPath;
        if (File.Exists(configPath))
        {
            HostConfig existing;
            try
            {
                existing = HostConfig.Load(configPath);
            }
            catch
            {
                // A corrupt config must not crash startup: re-enter the flow in
                // a recoverable state, keeping the autostart the user already has.
                _configUnreadable = true;
                throw; // caller handles first-run (config==null) from this.
            }

            return await ProbeEncoderIfMissingAsync(existing);
        }

        var dialog = new SettingsWindow(null, false, false) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        ShowSettingsDialog(dialog);
        if (dialog.Result is null)
        {
            // A cancelled first run turns autostart off, ignoring any error, then throws so
            // OnLoaded shows the message and builds no runtime.
            try { new Autostart().Disable(); } catch { /* already clean */ }
            throw new InvalidOperationException("Konfigurasi dibatalkan; host tidak dijalankan.");
        }

        return await ProbeEncoderIfMissingAsync(dialog.Result);
    }

    /// <summary>
    /// Probes once and persists the result. For example, if CachedEncoder is null and the probe
    /// finds nothing, "libx264" is saved, and later starts skip probing. CancellationToken.None
    /// means shutdown cannot interrupt the probe.
    /// </summary>
    private static async Task<HostConfig> ProbeEncoderIfMissingAsync(HostConfig config)
    {
        if (config.CachedEncoder is not null)
        {
            return config;
        }

        string? encoder = await new EncoderProbe().FindWorkingEncoderAsync(config.FfmpegPath, CancellationToken.None);
        var probed = config with { CachedEncoder = encoder ?? "libx264" };
        probed.Save(HostConfig.DefaultPath);
        return probed;
    }

    // Shown on the connect screen so the user can tell the person they are
    // helping which address to type — reachable regardless of the relay.
    private void TampilkanAlamatLokal(HostConfig config)
    {
        if (!config.LocalEnabled)
        {
            LocalAddressPanel.Visibility = Visibility.Collapsed;
            return;
        }

        LocalAddressPanel.Visibility = Visibility.Visible;
        // Choose splits the interface addresses into one primary and the rest, and only the
        // primary goes in the copyable box.
        var choice = LocalAddress.Choose(LocalAddress.ReadSystemInterfaces());
        if (choice.Primary is null)
        {
            LocalAddressText.Text = "Tidak ada alamat jaringan";
            LocalAddressHint.Text = "Koneksi lokal menyala, tetapi mesin ini tidak punya alamat jaringan yang bisa dijangkau. Periksa kabel atau sambungan Wi-Fi.";
            LocalAddressOthers.Visibility = Visibility.Collapsed;
            return;
        }

        LocalAddressText.Text = $"http://{choice.Primary}:{config.LocalPort}";
        if (choice.Others.Count > 0)
        {
            LocalAddressOthers.Visibility = Visibility.Visible;
            LocalAddressOthers.Text = "Alamat lain di mesin ini: "
                + string.Join(", ", choice.Others.Select(a => $"http://{a}:{config.LocalPort}"));
        }
        else
        {
            LocalAddressOthers.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCopyAddressClicked(object sender, RoutedEventArgs e)
    {
        // Copies only the box's own full URL, never another interface's address.
        try
        {
            Clipboard.SetText(LocalAddressText.Text);
        }
        catch (Exception ex)
        {
            ApplyStatus("Gagal menyalin alamat: " + ex.Message);
        }
    }

    private void OnCopyClicked(object sender, RoutedEventArgs e)
    {
        if (_config is null)
        {
            return;
        }

        // Clipboard can be unavailable (e.g. no interactive user session);
        // don't let that take down the message loop.
        try
        {
            Clipboard.SetText(_config.HostId);
        }
        catch (Exception ex)
        {
            ApplyStatus("Gagal menyalin ID: " + ex.Message);
        }
    }

    /// <summary>
    /// Going through ApplyStatus means the dot colour and the tray headline follow this message
    /// too.
    /// </summary>
    internal void ReportUnhandled(Exception ex) => ApplyStatus("Gagal memproses tindakan terakhir: " + ex.Message);

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing the window must not take the session with it; it goes to the
        // tray and the user quits with "Keluar".
        e.Cancel = true;
        Hide();
        // The base call still raises Closing, so its handlers see the close already cancelled.
        base.OnClosing(e);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        // Minimizing sends the window to the tray.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            // Reset to Normal so that showing the window from the tray brings it back restored
            // rather than minimized.
            WindowState = WindowState.Normal;
        }

        base.OnStateChanged(e);
    }

    internal void OpenSettings() // called by the tray menu
    {
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }

        var owner = IsVisible ? this : null; // the window might be hidden to the tray
        // The third argument is true only when no config is loaded because the existing file could
        // not be read.
        var dialog = new SettingsWindow(_config, _runtime?.HasActiveSession ?? false, _config is null && _configUnreadable)
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        ShowSettingsDialog(dialog);
        if (dialog.Result is null)
        {
            return;
        }

        _config = dialog.Result;
        _configUnreadable = false;
        HostIdText.Text = _config.HostId;
        // The restart is queued rather than awaited, so the menu call returns while the runtime
        // rebuilds.
        QueueRestart();
    }

    internal void ShutdownRuntime()
    {
        // Cancelling first keeps failures caused by the teardown from showing as errors; disposal
        // is not awaited.
        _cts.Cancel();
        _ = _runtime?.DisposeAsync();
    }

    private void ApplyStatus(string message)
    {
        StatusText.Text = message;
        StatusAppearance appearance = StatusAppearanceMap.From(message);
        // Tones without a mapping fall back to the secondary text brush.
        string brushKey = appearance.Tone switch
        {
            StatusTone.Ready => "Success",
            StatusTone.Connected => "Accent",
            StatusTone.Failed => "Danger",
            _ => "TextSecondary",
        };
        StatusDot.Fill = (Brush)FindResource(brushKey);
        StatusHeadline.Text = appearance.Headline;
        ((App)System.Windows.Application.Current).SetTrayStatus(appearance.Headline);
    }

    private void WireRuntime(HostRuntime runtime)
    {
        // Handlers may fire off the UI thread, and Invoke blocks the raising thread until the UI
        // update is done. Each runtime built here gets its own set of subscriptions.
        runtime.StatusChanged += m => Dispatcher.Invoke(() => ApplyStatus(m));
        runtime.SessionChanged += s => Dispatcher.Invoke(() => ApplySession(s));
        runtime.StatsUpdated += s => Dispatcher.Invoke(() => ApplyStats(s));
        runtime.AuthAttemptFailed += n => Dispatcher.Invoke(() => ShowAuthWarning(n));
        runtime.CooldownTripped += w => Dispatcher.Invoke(() => ShowCooldown(w));
    }

    private SessionSnapshot? _session; // what the clock repaints from
    /// <summary>
    /// MinValue means no lockout is running, because any current time is at or past it.
    /// </summary>
    private DateTimeOffset _cooldownUntil = DateTimeOffset.MinValue;

    private readonly System.Windows.Threading.DispatcherTimer _sessionTicker = new() { Interval = TimeSpan.FromSeconds(30) };

    private void ApplySession(SessionSnapshot? session)
    {
        _session = session;
        DisconnectButton.IsEnabled = session is not null;
        if (session is null)
        {
            _sessionTicker.Stop();
            SessionText.Text = "Tidak ada yang terhubung.";
            StatsText.Text = "—";
            if (DateTimeOffset.Now >= _cooldownUntil)
            {
                SessionWarnText.Visibility = Visibility.Collapsed;
            }
            // else the window is the only place the 1-minute lockout is
            // visible — the snapshot going null mid-cooldown (kick, guest drop)
            // must not read as the lockout ending early.

            return;
        }

        // A session that is not authenticated yet leaves the banner up, so failed-password
        // warnings stay visible.
        if (session.Authenticated) // a session's banner is stale news
        {
            SessionWarnText.Visibility = Visibility.Collapsed;
        }

        RefreshSessionText();
        _sessionTicker.Start();
    }

    private void RefreshSessionText()
    {
        if (_session is { } session)
        {
            SessionText.Text = SessionPanelFormat.SessionLine(session, DateTimeOffset.Now);
        }
    }

    private void ApplyStats(SessionStats stats)
    {
        // Stats that arrive after the session has ended are dropped, so the dash placeholder
        // stays.
        if (_session is null)
        {
            return;
        }

        StatsText.Text = SessionPanelFormat.StatsLine(stats);
    }

    private void ShowAuthWarning(int remaining)
    {
        // A remaining count of 0 means the lockout has started; a count of 2 reads "sisa 2
        // percobaan".
        SessionWarnText.Text = remaining == 0
            ? "5× password salah — koneksi ditahan 1 menit"
            : $"Password salah — sisa {remaining} percobaan";
        SessionWarnText.Visibility = Visibility.Visible;
    }

    private void ShowCooldown(TimeSpan window)
    {
        // Each trip gets its own one-shot timer. If trips come at 10:00:00 and 10:00:30 with
        // one-minute windows, the first timer fires at 10:01:00, sees _cooldownUntil at 10:01:30,
        // and leaves the banner up.
        _cooldownUntil = DateTimeOffset.Now + window;
        SessionWarnText.Text = "5× password salah — koneksi ditahan 1 menit";
        SessionWarnText.Visibility = Visibility.Visible;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = window };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (DateTimeOffset.Now >= _cooldownUntil && _session is null)
            {
                SessionWarnText.Visibility = Visibility.Collapsed;
            }
        }; // a successful connection clears it early

        timer.Start();
    }

    private async void OnDisconnectClicked(object sender, RoutedEventArgs e)
    {
        // Disabled before the await so the click cannot run twice. On success it stays off until
        // ApplySession sees a session again.
        DisconnectButton.IsEnabled = false;
        try
        {
            if (_runtime is not null)
            {
                await _runtime.DisconnectViewerAsync();
            }
        }
        catch (Exception ex)
        {
            ApplyStatus("Gagal memutus sesi: " + ex.Message);
            DisconnectButton.IsEnabled = _runtime?.HasActiveSession ?? false; // the viewer is still there: let the user try again
        }
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e) => OpenSettings();

    private void ShowSettingsDialog(SettingsWindow dialog)
    {
        // The dialog is modal, and the finally clears _settings even if showing it throws, so
        // later requests can open a new one.
        _settings = dialog;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            _settings = null;
        }
    }

    private void QueueRestart()
    {
        // The previous tail is captured before it is replaced. Two quick saves therefore run their
        // restarts in order, the second waiting for the first.
        var previous = _restarts;
        _restarts = Chain();

        async Task Chain()
        {
            try
            {
                await previous;
            }
            catch
            {
                // An earlier failed restart has already reported itself; a
                // later save must still get its turn rather than inherit it.
            }

            // RestartRuntimeAsync catches its own errors, so one failed restart does not block the
            // rest of the chain.
            await RestartRuntimeAsync();
        }
    }

    private async Task RestartRuntimeAsync()
    {
        try
        {
            if (_runtime is not null)
            {
                // The old runtime is fully disposed before the new one is built, so the two never
                // run at once.
                await _runtime.DisposeAsync();
            }

            _runtime = null;
            // QueueRestart is reached only after OpenSettings has assigned a saved config, so
            // _config is set here.
            _config = await ProbeEncoderIfMissingAsync(_config!);
            TampilkanAlamatLokal(_config);
            _runtime = new HostRuntime(_config);
            WireRuntime(_runtime);
            _ = ObserveStartAsync(_runtime, ex => "Gagal memulai ulang: " + ex.Message + ". Pengaturan tetap tersimpan.");
        }
        catch (Exception ex)
        {
            ApplyStatus("Gagal memulai ulang: " + ex.Message + ". Pengaturan tetap tersimpan.");
        }
    }
}
