/*
 * Hosts the tray app: it loads settings, builds the tray icon and floating overlay, then turns
 * global Ctrl+Win key events into dictation commands. Hook callbacks stamp each event with a
 * shared stopwatch time and queue it to the dispatcher. There the hotkey state machine receives
 * it, along with a 15 ms tick. Commands the state machine issues go to the dictation orchestrator,
 * which exists only once the speech engine has loaded in the background. Engine setup and the
 * update check both resume on thread-pool threads, so status, balloon, clipboard and overlay
 * changes are marshalled back to the UI thread through dispatcher helpers.
 */
using System.Diagnostics;
using Forms = System.Windows.Forms;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using WhisprFree.Core.Commands;
using WhisprFree.Core.Hotkey;
using WhisprFree.Core.Pipeline;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Settings;
using WhisprFree.Platform.Audio;
using WhisprFree.Platform.Diagnostics;
using WhisprFree.Platform.Input;
using WhisprFree.Platform.Injection;
using WhisprFree.Platform.Models;
using WhisprFree.Platform.Refinement;
using WhisprFree.Platform.Settings;
using WhisprFree.Platform.Transcription;

namespace WhisprFree.App;

public partial class App : System.Windows.Application
{
    private readonly ISettingsStore _settingsStore = new JsonSettingsStore();
    private AppSettings _settings = new();
    /// <summary>
    /// Single time base for hotkey events and ticks, so the state machine compares timestamps taken
    /// from the same clock.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Timing options for the state machine, measured against _clock timestamps.
    /// </summary>
    private readonly HotkeyStateMachine _machine = new(new HotkeyOptions
    {
        HoldThreshold = TimeSpan.FromMilliseconds(450),
        DoubleTapWindow = TimeSpan.FromMilliseconds(600),
    });
    private readonly GlobalKeyboardHook _hook = new();
    private Forms.NotifyIcon? _tray;
    private StatusOverlay? _overlay;
    private DispatcherTimer? _ticker;
    private NAudioMicrophoneCapture? _capture;
    private WhisperTranscriber? _transcriber;
    private DictationOrchestrator? _orchestrator;
    private IRefiner? _refiner;
    /// <summary>
    /// Set by both TextProduced and TextDropped, and read by the tray, balloon and overlay copy
    /// actions; null until the first dictation.
    /// </summary>
    private string? _lastDictation;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DiagnosticLog.Reset();
        DiagnosticLog.Write("app: OnStartup");
        _settings = _settingsStore.Load();
        // The app has no main window, so closing a dialog must not end the process; only an
        // explicit Shutdown call exits.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Unhandled UI-thread exceptions become a balloon and are marked handled so the process
        // keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            ShowBalloon("WhisprFree error", args.Exception.Message);
            args.Handled = true;
        };

        SetupTray();

        _overlay = new StatusOverlay();
        _overlay.OpenSettingsRequested += ShowSettings;
        _overlay.ExitRequested += () => Shutdown();
        _overlay.RestartRequested += Restart;
        _overlay.HideRequested += () =>
        {
            _settings.OverlayMode = OverlayMode.Hidden;     // hide the resting pill too
            _settingsStore.Save(_settings);
            ApplyOverlay(DictationStatus.Idle);
        };
        _overlay.CopyRequested += () =>
        {
            if (!string.IsNullOrEmpty(_lastDictation) && TrySetClipboard(_lastDictation))
                ShowBalloon("Copied", "Your dictation is on the clipboard — paste with Ctrl+V.");
        };
        _overlay.DroppedDismissed += () => ApplyOverlay(DictationStatus.Idle);

        // Ticks at Input priority every 15 ms so time-based transitions in the state machine fire
        // even when no key event arrives.
        _ticker = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(15) };
        _ticker.Tick += (_, _) => _machine.Tick(_clock.Elapsed);
        _ticker.Start();

        _hook.ChordPressed += () =>
        {
            // The time is captured on the hook callback before queuing, so dispatcher delay does
            // not stretch the measured press.
            var t = _clock.Elapsed;
            Dispatcher.BeginInvoke(() =>
            {
                DiagnosticLog.Write($"app: ChordDown @ {t.TotalMilliseconds:F0}ms");
                _machine.ChordDown(t);
            });
        };
        _hook.ChordReleased += () =>
        {
            var t = _clock.Elapsed;
            Dispatcher.BeginInvoke(() =>
            {
                DiagnosticLog.Write($"app: ChordUp @ {t.TotalMilliseconds:F0}ms");
                _machine.ChordUp(t);
            });
        };

        // _orchestrator stays null until the engine is ready, so commands issued before then are
        // only logged and dropped.
        _machine.CommandIssued += cmd =>
        {
            DiagnosticLog.Write($"app: COMMAND {cmd} (engineReady={_orchestrator is not null})");
            _orchestrator?.Handle(cmd);
        };

        // A failed hook install is not fatal: the app runs on without the hotkey and reports the
        // error in a balloon.
        try { _hook.Install(); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("app: HOOK INSTALL FAILED: " + ex);
            ShowBalloon("Hotkey unavailable", ex.Message);
        }

        // Both tasks start without being awaited; each catches its own exceptions, so none escapes
        // to the dispatcher.
        _ = InitializeEngineAsync();
        _ = CheckForUpdatesAsync();
    }

    // ----- silent self-update (Velopack) -------------------------------------
    private const string UpdateFeedUrl = "https://updates.example"; // no trailing slash
    private UpdateManager? _updateManager;
    private UpdateInfo? _pendingUpdate;

    /// <summary>
    /// Checks for a newer release, downloads it in the background, and notifies the user.
    /// The download is staged; nothing applies mid-session. The tray "What's new &amp; update…"
    /// entry shows the release notes and applies with consent (lets the user read first).
    /// No-op if Velopack isn't initialised (Visual-Studio/dev runs).
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (string.IsNullOrWhiteSpace(UpdateFeedUrl)) return;
        try
        {
            var manager = new UpdateManager(UpdateFeedUrl);
            // On runs not installed through Velopack, IsInstalled is false and the method returns
            // before any network call.
            if (!manager.IsInstalled) return;

            // ConfigureAwait(false) resumes on a pool thread, which is why the code that follows
            // uses RunOnUi and ShowBalloon instead of touching the tray directly.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null) return;

            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // These fields are assigned only after the download finishes, so the menu item and
            // prompt only ever offer a fully staged update.
            _updateManager = manager;
            _pendingUpdate = update;
            RunOnUi(AddUpdateMenuItem);

            // A missing version yields an empty string, so the balloon title still reads sensibly
            // without a number.
            var ver = update.TargetFullRelease?.Version?.ToString() ?? "";
            ShowBalloon("WhisprFree " + ver + " is available",
                "Tray menu → \"What's new & update…\" to see the changes and install.");
            DiagnosticLog.Write("app: update " + ver + " downloaded, awaiting user");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("app: update check failed: " + ex.Message);
        }
    }

    private void AddUpdateMenuItem()
    {
        // Bails out if the tray or menu is not built yet, or if no update is pending.
        if (_tray?.ContextMenuStrip is null || _pendingUpdate is null) return;
        var item = new Forms.ToolStripMenuItem("What's new & update…");
        item.Click += (_, _) => ShowUpdatePrompt();
        // Top of the tray menu so the pending update is the first thing they see.
        _tray.ContextMenuStrip.Items.Insert(0, item);
        _tray.ContextMenuStrip.Items.Insert(1, new Forms.ToolStripSeparator());
    }

    private void ShowUpdatePrompt()
    {
        // Checked again inside the lambda because the lambda may run later on the UI thread.
        if (_updateManager is null || _pendingUpdate is null) return;
        RunOnUi(() =>
        {
            var ver = _pendingUpdate.TargetFullRelease?.Version?.ToString() ?? "";
            var notes = _pendingUpdate.TargetFullRelease?.NotesMarkdown;
            notes = string.IsNullOrWhiteSpace(notes) ? "(No release notes provided.)" : notes.Trim();
            var msg = $"What's new in WhisprFree {ver}:\n\n{notes}\n\nUpdate now? WhisprFree will restart.";
            var result = System.Windows.MessageBox.Show(msg, "WhisprFree update available",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            // Declining leaves the staged update in place, so the menu item can be used again
            // later.
            if (result == MessageBoxResult.Yes && _updateManager is not null && _pendingUpdate is not null)
                _updateManager.ApplyUpdatesAndRestart(_pendingUpdate);
        });
    }

    private async Task InitializeEngineAsync()
    {
        try
        {
            // UpdateStatus is safe to call from any thread; off the UI thread it queues itself to
            // the dispatcher.
            UpdateStatus("WhisprFree — Preparing model…");
            var downloader = new WhisperModelDownloader();
            // Progress is constructed before the first await, while still on the UI thread, so its
            // callbacks are posted back there; p = 0.42 formats as "42 %" or "42%", depending on
            // culture.
            var progress = new Progress<double>(p => UpdateStatus($"WhisprFree — Downloading model… {p:P0}"));
            var modelPath = await downloader
                .EnsureModelAsync(_settings.ModelSize, progress)
                .ConfigureAwait(false);

            UpdateStatus("WhisprFree — Loading speech engine…");
            // Model loading runs on a pool thread so the tray and overlay stay responsive
            // meanwhile.
            _transcriber = await Task.Run(
                () => WhisperTranscriber.Create(modelPath, preferGpu: true, language: "auto", gpuDevice: _settings.GpuDevice)).ConfigureAwait(false);

            UpdateStatus("WhisprFree — Warming up GPU…");
            DiagnosticLog.Write("app: warming up engine");
            // Runs one transcription over a zero-filled buffer; any error is only logged, so a
            // failed warmup never stops startup.
            try { await _transcriber.TranscribeAsync(new float[16_000]).ConfigureAwait(false); }
            catch (Exception wx) { DiagnosticLog.Write("app: warmup ignored error: " + wx.Message); }
            DiagnosticLog.Write("app: warmup done");

            // The capture is created only once the transcriber exists, because BuildOrchestrator
            // needs both.
            _capture = new NAudioMicrophoneCapture();
            BuildOrchestrator();

            var engine = _transcriber.UsingGpu ? "GPU" : "CPU";
            var cleanup = _refiner is not null ? ", AI cleanup on" : "";
            DiagnosticLog.Write($"app: ENGINE READY ({engine}){cleanup}, model={modelPath}");
            UpdateStatus($"WhisprFree {AppVersion} ({BuildStamp}) — hold Ctrl+Win to talk");
            ShowBalloon("WhisprFree " + AppVersion + " is ready",
                $"Build {BuildStamp} · engine on {engine}{cleanup}. Hold Ctrl+Win to dictate.");
            // Now that the engine is up, reconcile the overlay mode (shows the resting
            // pill if "Always show" is on, else hides it).
            RunOnUi(() => ApplyOverlay(DictationStatus.Idle));
        }
        catch (Exception ex)
        {
            // Any failure above leaves _orchestrator null, so hotkey commands are ignored for the
            // rest of the session.
            DiagnosticLog.Write("app: ENGINE INIT FAILED: " + ex);
            UpdateStatus("WhisprFree — startup failed");
            ShowBalloon("WhisprFree couldn't start", ex.Message);
        }
    }

    private void OnPipelineStatus(DictationStatus status)
    {
        DiagnosticLog.Write($"app: pipeline status -> {status}");
        // Idle, and any status not listed, falls to the default text showing the version, build
        // stamp and hotkey hint.
        var trayText = status switch
        {
            DictationStatus.Recording => "WhisprFree — Listening…",
            DictationStatus.Transcribing => "WhisprFree — Transcribing…",
            DictationStatus.Refining => "WhisprFree — Refining…",
            DictationStatus.Injecting => "WhisprFree — Inserting…",
            _ => $"WhisprFree {AppVersion} ({BuildStamp}) — hold Ctrl+Win to talk",
        };
        UpdateStatus(trayText);
        // StatusChanged can fire off the UI thread, so the overlay update is marshalled.
        RunOnUi(() => ApplyOverlay(status));
    }

    /// <summary>
    /// Drives the floating pill according to the user's overlay mode:
    ///   • dictating → always show the live status pill (regardless of mode)
    ///   • idle → resting pill if "Always show", else hidden
    /// Called on the UI thread.
    /// </summary>
    private void ApplyOverlay(DictationStatus status)
    {
        if (_overlay is null) return;
        // Any non-idle status shows the live pill, whatever the overlay mode.
        if (status != DictationStatus.Idle) { _overlay.ShowStatus(status); return; }
        if (_settings.OverlayMode == OverlayMode.AlwaysVisible) _overlay.ShowIdle();
        else _overlay.HideOverlay();
    }

    private void RunOnUi(Action action)
    {
        // Runs synchronously when already on the UI thread; otherwise it queues the action and
        // returns without waiting.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(action);
    }

    private void BuildOrchestrator()
    {
        // Called both after engine init and after saving settings; before the engine is ready it
        // returns, and the saved settings are picked up when init later calls it.
        if (_capture is null || _transcriber is null) return;
        // A null refiner means AI cleanup is off; the orchestrator passes it along as is.
        _refiner = RefinerFactory.Create(_settings);
        VoiceCommandProcessor? commands = _settings.VoiceCommandsEnabled
            ? new VoiceCommandProcessor()
            : null;
        // Each rebuild creates a new orchestrator around the same capture and transcriber, so
        // refiner and voice-command changes apply without a restart.
        var orch = new DictationOrchestrator(
            _capture,
            _transcriber,
            new SendInputTextInjector(),
            _refiner,
            new ForegroundContextProvider(),
            commands);
        orch.StatusChanged += OnPipelineStatus;
        orch.TextProduced += t => { _lastDictation = t; DiagnosticLog.Write("app: TEXT PRODUCED: \"" + t + "\""); };
        orch.TextDropped += OnTextDropped;
        orch.Diagnostic += msg => DiagnosticLog.Write("pipeline: " + msg);
        orch.Failed += ex => { DiagnosticLog.Write($"app: PIPELINE FAILED: {ex}"); ShowBalloon("Dictation failed", ex.Message); };
        _orchestrator = orch;
        // Logs the provider name only when a refiner was actually created.
        DiagnosticLog.Write("app: orchestrator built (cleanup=" + (_refiner is null ? "off" : _settings.Provider.ToString()) + ")");
    }

    /// <summary>
    /// Reads a build stamp from the assembly's file modified time (e.g. "May 23 14:41"),
    /// so you can tell at a glance whether the running process is the new build or a stale one.
    /// </summary>
    private static string BuildStamp
    {
        get
        {
            try
            {
                // Assembly.Location is empty in single-file deployments, hence the fallback to the
                // process executable path.
                var path = typeof(App).Assembly.Location;
                if (string.IsNullOrEmpty(path)) path = Environment.ProcessPath;
                return string.IsNullOrEmpty(path) ? "?" : File.GetLastWriteTime(path).ToString("MMM d HH:mm");
            }
            catch { return "?"; }
        }
    }
    private static string AppVersion => typeof(App).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";

    private void Restart()
    {
        // Relaunch this exact build, then exit.
        try
        {
            // A null or empty ProcessPath skips the relaunch, but the app still exits.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                DiagnosticLog.Write("app: restarting");
                Process.Start(exe);
            }
        }
        catch (Exception ex) { DiagnosticLog.Write("app: restart failed: " + ex.Message); ShowBalloon("Restart failed", ex.Message); }
        // Reached even when the relaunch failed, so Restart always ends this process.
        Shutdown();
    }

    private void ShowSettings()
    {
        RunOnUi(() =>
        {
            // The dialog edits a clone, so the live settings change only when the dialog returns
            // true.
            var window = new SettingsWindow(_settings.Clone());
            if (window.ShowDialog() == true)
                ApplySettings(window.Result);
        });
    }

    private void ApplySettings(AppSettings updated)
    {
        // Compared before _settings is overwritten; the loaded transcriber is not rebuilt, so
        // these changes need a restart.
        var modelChanged = updated.ModelSize != _settings.ModelSize
            || updated.GpuDevice != _settings.GpuDevice;
        _settings = updated;
        _settingsStore.Save(_settings);
        DiagnosticLog.Write("app: settings saved");
        BuildOrchestrator();
        // Reconcile the overlay with the (possibly changed) show-pill setting.
        ApplyOverlay(DictationStatus.Idle);
        if (modelChanged)
            ShowBalloon("Restart to apply", "Model size / GPU change saved. Right-click the tray icon → Restart to load it.");
        else
            ShowBalloon("Settings saved", _refiner is not null ? "AI cleanup is on." : "AI cleanup is off.");
    }

    private void ShowAbout()
    {
        RunOnUi(() =>
        {
            System.Windows.MessageBox.Show(
                $"WhisprFree {AppVersion}\nBuild {BuildStamp}\n\n" +
                "Free, local, unlimited dictation for Windows.\n" +
                "Hold Ctrl+Win and talk.",
                "About WhisprFree", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private void SetupTray()
    {
        var menu = new Forms.ContextMenuStrip();
        // The copy action runs on the UI thread through the menu click, which CopyLastDictation
        // requires.
        menu.Items.Add("Copy last dictation", null, (_, _) => CopyLastDictation());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        menu.Items.Add("Restart", null, (_, _) => Restart());
        menu.Items.Add("About WhisprFree", null, (_, _) => ShowAbout());
        menu.Items.Add("Exit", null, (_, _) => Shutdown());

        _tray = new Forms.NotifyIcon
        {
            Icon = LoadAppIcon() ?? System.Drawing.SystemIcons.Application,
            Visible = true,
            Text = "WhisprFree " + AppVersion + " — starting…",
            ContextMenuStrip = menu,
        };
        // Any balloon click copies the last dictation when one exists, whichever balloon was
        // showing.
        _tray.BalloonTipClicked += (_, _) => { if (!string.IsNullOrEmpty(_lastDictation)) CopyLastDictation(); };
    }

    /// <summary>
    /// Loads the embedded app icon so the tray can match the installer/title-bar
    /// icon instead of the generic Windows application icon. Returns null on failure.
    /// </summary>
    private static System.Drawing.Icon? LoadAppIcon()
    {
        try
        {
            var asm = typeof(App).Assembly;
            // Manifest resource names carry a namespace prefix, so the icon is found by a
            // case-insensitive suffix match.
            var name = Array.Find(asm.GetManifestResourceNames(), n => n.EndsWith("whisprfree.ico", StringComparison.OrdinalIgnoreCase));
            if (name is null) return null;
            using var s = asm.GetManifestResourceStream(name);
            return s is null ? null : new System.Drawing.Icon(s);
        }
        catch { return null; }
    }

    private void UpdateStatus(string text)
    {
        if (Dispatcher.CheckAccess())
        {
            // Text longer than 63 characters is cut to its first 63; a 70-character status loses
            // its last 7.
            if (_tray is not null) _tray.Text = text.Length <= 63 ? text : text[..63];
        }
        else Dispatcher.BeginInvoke(() => UpdateStatus(text));
    }

    /// <summary>A dictation produced text but no place could take it (no focused field).</summary>
    private void OnTextDropped(string text)
    {
        // Buffered before the overlay is touched, so the tray copy still works if the overlay
        // choice is dismissed.
        _lastDictation = text;
        DiagnosticLog.Write($"app: TEXT DROPPED (no focus target) — buffered {text.Length} chars");
        RunOnUi(() =>
        {
            // _overlay is created in OnStartup, so the clipboard fallback applies only when it
            // does not exist.
            if (_overlay is not null)
            {
                // Keep the words visible with Copy / Paste-without / Discard options — the
                // user decides; pressing one of them puts things on the clipboard themselves.
                _overlay.ShowDropped(text);
                return;
            }
            // Fallback (no overlay): clipboard + balloon.
            if (TrySetClipboard(text))
                ShowBalloon("Dictation saved to clipboard", "No text field was focused, so your words were copied — paste with Ctrl+V.");
        });
    }

    /// <summary>Puts the last dictation back on the clipboard (tray menu / balloon click). Must run on the UI thread.</summary>
    private void CopyLastDictation()
    {
        // Covers both null and empty, so a dictation that produced an empty string counts as
        // nothing to copy.
        if (string.IsNullOrEmpty(_lastDictation))
        {
            ShowBalloon("Nothing to copy yet", "Dictate something first, then this will copy it.");
            return;
        }
        if (TrySetClipboard(_lastDictation))
            ShowBalloon("Copied", "Your last dictation is on the clipboard — paste it with Ctrl+V.");
    }

    /// <summary>
    /// Sets the clipboard with a few retries — another app can hold the clipboard open for
    /// a moment, which otherwise fails. Returns success.
    /// </summary>
    private bool TrySetClipboard(string text)
    {
        var ok = false;
        void Set()
        {
            // Up to three attempts with 40 ms pauses, at most about 120 ms blocked; ok is captured
            // by the local function and ends the loop on first success.
            for (var i = 0; i < 3 && !ok; i++)
            {
                try { System.Windows.Clipboard.SetText(text); ok = true; }
                catch (Exception ex)
                {
                    DiagnosticLog.Write($"app: clipboard set attempt {i} failed: {ex.Message}");
                    Thread.Sleep(40);
                }
            }
        }
        // Invoke, not BeginInvoke, so the clipboard attempts finish and ok is final before it is
        // returned.
        if (Dispatcher.CheckAccess()) Set(); else Dispatcher.Invoke(Set);
        return ok;
    }

    private void ShowBalloon(string title, string message)
    {
        if (Dispatcher.CheckAccess())
        {
            // Balloons request a 4000 ms display time.
            _tray?.ShowBalloonTip(4000, title, message, Forms.ToolTipIcon.Info);
            return;
        }
        Dispatcher.BeginInvoke(() => _tray?.ShowBalloonTip(4000, title, message, Forms.ToolTipIcon.Info));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The ticker and hook stop first so no further ticks or chord events reach the state
        // machine while capture and transcription are disposed.
        _ticker?.Stop();
        _hook.Dispose();
        _capture?.Dispose();
        // OnExit is synchronous, so the async disposal is blocked on until it completes.
        _transcriber?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        if (_tray is not null)
        {
            // Hidden before disposal so the icon leaves the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
        }
        _overlay?.Close();
        base.OnExit(e);
    }
}
