/*
 * Hosts the main window and connects the view model's callbacks to the windows around it: the area
 * frame, the area info panel, the annotation overlay, the recording toolbar, the processing window
 * and the tray. Recorder state changes arrive through Controller.StateChanged and are handled on
 * the UI thread. There they install or remove the global click hook, move the app to the tray and
 * bring it back when the session ends. Several boolean flags are shared across the handlers and
 * decide whether the toolbar and the area indicator may reappear after the user closes them or
 * after a screenshot. Hotkeys are registered once the window has loaded and are registered again
 * after settings are saved.
 */
using System.IO;
using System.Windows;
using ScreenCraft.App.Services;
using ScreenCraft.App.ViewModels;
using ScreenCraft.Core;
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Composition;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;
using ScreenCraft.Core.Storage;
using Microsoft.Win32;

namespace ScreenCraft.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps the hotkey ids used in RegisterHotkeys to the labels shown in the warning when a
    /// registration fails; an id missing here is shown as it stands.
    /// </summary>
    private static readonly Dictionary<string, string> HotkeyLabels = new()
    {
        ["start-stop"] = "Rekam / Stop",
        ["pause"] = "Jeda / Lanjut",
        ["screenshot"] = "Screenshot",
        ["grab-frame"] = "Ambil frame",
        ["toolbox"] = "Tampilkan toolbox Rekam",
    };

    private readonly MainViewModel _viewModel = new();
    private readonly ClickHookService _clickHook = new();
    /// <summary>
    /// _hotkeys and _tray stay null until OnLoaded, so every use goes through a null check or a
    /// null-conditional call.
    /// </summary>
    private HotkeyService? _hotkeys;
    private TrayService? _tray;
    /// <summary>
    /// Null whenever no recording toolbar is open; OnToolbarClosed and CloseToolbar both reset it.
    /// </summary>
    private RecordingToolbarWindow? _toolbar;
    // Toolbar ditutup inisiatif pengguna — tidak dimunculkan ulang saat jendela utama
    // kembali diperlihatkan sebelum/sesudah perekaman.
    private bool _toolbarDismissed;
    // Toolbox dibuka lewat hotkey/tombol: jendela utama disembunyikan ke tray.
    private bool _toolbarMode;
    /// <summary>
    /// Guards the Recording case so that installing the hook and moving to the tray happen once per
    /// session, even if Recording is reported more than once.
    /// </summary>
    private bool _sessionActive;
    /// <summary>
    /// The frame, info panel and annotation overlay are created lazily by UpdateAreaIndicator and
    /// torn down together by CloseAreaIndicator; CloseAreaToolbox closes only the frame and the
    /// panel.
    /// </summary>
    private AreaFrameWindow? _areaFrame;
    private AreaInfoWindow? _areaInfo;
    private AnnotationOverlayWindow? _annotations;
    // Toolbar ditutup inisiatif ≠ "selesaikan area": setelah menutup toolbar,
    // penandaan area harus tergambar lagi, baik saat hotkey ditekan kembali
    // (toolbox dimunculkan ulang) maupun saat area dipilih dengan hotkey
    // screenshot/rekam.
    private bool _areaDismissed;
    // Layar proses: tampil selama pasca-pemrosesan berjalan.
    private ProcessingWindow? _processing;
    /// <summary>
    /// True while the frame is hidden for a capture; UpdateAreaIndicator skips frame updates
    /// meanwhile, and RestoreAreaFrame or any indicator close clears it.
    /// </summary>
    private bool _frameHiddenForCapture;
    // Screenshot menutup toolbox: toolbox ditampilkan lagi saat area dipilih ulang.
    private bool _toolboxClosedForScreenshot;
    // Toolbox yang dibuka dari mode tray ditutup kembali setelah screenshot/rekam
    // sehingga aplikasi kembali ke tray seperti sebelum hotkey toolbox ditekan.
    private bool _toolbarClosedForScreenshot;

    /// <summary>
    /// Hands the view model a delegate for each UI action it cannot perform itself, then subscribes
    /// to view model, hook, recorder and window events.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        _viewModel.RegionPicker = (mode, radius) => RegionSelector.PickAsync(mode, radius);
        _viewModel.OpenAnnotationEditor = OpenAnnotationEditor;
        _viewModel.ShowCountdown = ShowCountdownAsync;
        _viewModel.ShowNoteDetail = OpenNoteDetail;
        _viewModel.HideWindow = HideForCaptureAsync;
        _viewModel.ShowWindow = RestoreFromTray;
        _viewModel.OpenSettings = OpenSettingsDialog;
        _viewModel.HideAreaFrame = HideAreaFrameForCaptureAsync;
        _viewModel.ShowAreaFrame = RestoreAreaFrame;
        _viewModel.ScreenshotStarting = CloseAreaToolbox;
        _viewModel.ScreenshotFinished = CloseAreaAfterScreenshot;
        _viewModel.RecordingFinishedPrompt = ShowRecordingDone;
        // Yields null when no annotation overlay is open.
        _viewModel.OverlayProvider = () => _annotations?.Render();
        // A newly picked region clears both dismissal flags, so the indicator and the toolbox can
        // appear again, and it puts the info panel back to its default position.
        _viewModel.RegionPicked += () =>
        {
            _areaDismissed = false;
            _toolboxClosedForScreenshot = false;
            UpdateAreaIndicator();
            _areaInfo?.ResetPosition();
        };
        // Only properties that affect whether or where the area indicator is drawn trigger a
        // redraw.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(MainViewModel.SelectedShape)
                or nameof(MainViewModel.Mode)
                or nameof(MainViewModel.IsSessionActive))
            {
                UpdateAreaIndicator();
            }
        };
        _clickHook.Clicked += OnGlobalClick;
        _viewModel.Controller.StateChanged += OnRecorderStateChanged;
        Loaded += OnLoaded;
        Closing += OnClosing;
        // The preview is active only while the window is visible and not minimized.
        StateChanged += (_, _) => UpdatePreviewActive();
        IsVisibleChanged += (_, _) => UpdatePreviewActive();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Created on Loaded; before that, RegisterHotkeys returns without registering anything.
        _hotkeys = new HotkeyService(this);
        RegisterHotkeys();
        _tray = new TrayService();
        _tray.ToggleRecordingRequested += (_, _) => _viewModel.ToggleRecordingCommand.Execute(null);
        _tray.ShowWindowRequested += (_, _) => RestoreFromTray();
        _tray.ExitRequested += (_, _) => Close();
    }

    private void UpdatePreviewActive() =>
        _viewModel.PreviewActive = IsVisible && WindowState != WindowState.Minimized;

    private void RegisterHotkeys()
    {
        if (_hotkeys is null)
        {
            return;
        }
        var settings = _viewModel.Settings;
        _hotkeys.Register("start-stop", settings.StartStop, () => _viewModel.ToggleRecordingCommand.Execute(null));
        _hotkeys.Register("pause", settings.PauseResume, () => _viewModel.TogglePauseCommand.Execute(null));
        _hotkeys.Register("screenshot", settings.Screenshot, () => _viewModel.ScreenshotCommand.Execute(null));
        _hotkeys.Register("grab-frame", settings.GrabFrame, () => _viewModel.GrabFrameCommand.Execute(null));
        // Toolbox Rekam dibuka & langsung mengambil alih pemilihan area.
        _hotkeys.Register("toolbox", settings.ShowToolbox, () => Dispatcher.Invoke(() =>
        {
            // Rectangle selection is queued with BeginInvoke so it starts after OpenToolbox has
            // shown the toolbar and hidden this window, and only when no session is running.
            OpenToolbox();
            if (!_viewModel.IsSessionActive)
            {
                Dispatcher.BeginInvoke(new Action(_viewModel.BeginRectangleSelect));
            }
        }));
        // Each failed id adds one warning; the Contains check stops repeats when hotkeys are
        // registered again after settings are saved.
        if (_hotkeys.Failed.Count > 0)
        {
            foreach (var id in _hotkeys.Failed)
            {
                var label = HotkeyLabels.TryGetValue(id, out var known) ? known : id;
                var msg = $"Hotkey {label} sudah dipakai aplikasi lain dan tidak aktif.";
                if (!_viewModel.Warnings.Contains(msg))
                {
                    _viewModel.Warnings.Add(msg);
                }
            }
        }
    }

    private void OnGlobalClick(object? sender, MouseClickEventArgs e)
    {
        // Forwards global clicks to the recorder; the hook is installed only while a session is
        // active.
        _viewModel.Controller.ReportClick(e.Position, e.Button);
    }

    private void OnRecorderStateChanged(object? sender, RecordingStateEventArgs e)
    {
        // Dispatcher.Invoke makes all window work run on the UI thread, whichever thread raised
        // the event.
        Dispatcher.Invoke(() =>
        {
            switch (e.State)
            {
                case RecorderState.Recording:
                    if (!_sessionActive)
                    {
                        _sessionActive = true;
                        _clickHook.Install();
                        // The toolbar opens when recording starts, unless the user closed it
                        // earlier in this session.
                        if (_toolbar is null && !_toolbarDismissed)
                        {
                            ShowToolbar();
                        }
                        // Also when the capture flow or toolbox mode already hid the window,
                        // so the tray shows the recording state.
                        HideToTray(); // aplikasi rekam hanya berjalan di tray
                    }
                    break;
                case RecorderState.Finalizing:
                    // Finalizing hides the frame early so it is not in the final captured frames;
                    // Idle or Failed shows it again.
                    _ = HideAreaFrameForCaptureAsync(); // frame tidak ikut direkam
                    break;
                case RecorderState.PostProcessing:
                    // ShowProcessing returns early when its window already exists, so repeated
                    // PostProcessing reports open only one window.
                    ShowProcessing();
                    break;
                case RecorderState.Idle:
                case RecorderState.Failed:
                    // Idle and Failed both end the session: the hook is removed and the
                    // toolbar-dismissed flag is cleared for the next session.
                    CloseProcessing();
                    RestoreAreaFrame();
                    _sessionActive = false;
                    _toolbarDismissed = false;
                    _clickHook.Uninstall();
                    // In toolbox mode with the toolbar still open, the app stays in the tray and
                    // only the tray's recording indicator is cleared; otherwise the toolbar closes
                    // and the main window comes back.
                    if (_toolbarMode && _toolbar is not null)
                    {
                        _tray?.ShowRecordingState(false); // toolbar tetap terbuka
                    }
                    else
                    {
                        CloseToolbar();
                        RestoreFromTray();
                    }
                    break;
                case RecorderState.Paused:
                    break;
            }
        });
    }

    private void ShowProcessing()
    {
        // The window is created once and kept until the session ends.
        if (_processing is not null)
        {
            return;
        }
        _processing = new ProcessingWindow(_viewModel);
        _processing.Show();
    }

    private void CloseProcessing()
    {
        // The field is cleared before Close is called, and any exception from Close is ignored.
        var window = _processing;
        _processing = null;
        try { window?.Close(); } catch { }
    }

    // Bingkai tampil selama area dipilih: terpisah dari toolbar rekam, populate
    // info, dan bisa di-drag atau diubah ukurannya langsung pada kanvas besarnya.
    private void UpdateAreaIndicator()
    {
        Dispatcher.Invoke(() =>
        {
            var shape = _viewModel.SelectedShape;
            // Outside Region mode, without a shape, or after the user dismissed the area, every
            // indicator window is closed.
            if (_viewModel.Mode != CaptureMode.Region || shape is null || _areaDismissed)
            {
                CloseAreaIndicator();
                return;
            }
            // Uses the monitor that best matches the shape's bounds and falls back to the first
            // known monitor; if neither exists, nothing is updated.
            var monitor = MonitorEnumerator.BestMatchFor(shape.Bounds)
                ?? _viewModel.Monitors.FirstOrDefault();
            if (monitor is null)
            {
                return;
            }
            // After a screenshot closed the toolbox, the frame and the info panel are not
            // recreated until a new region is picked, but the annotation overlay still follows the
            // shape.
            if (_areaFrame is null && !_toolboxClosedForScreenshot)
            {
                _areaFrame = new AreaFrameWindow();
                // Dragging the frame writes the new bounds back into the view model's region.
                _areaFrame.BoundsDragged += bounds => _viewModel.ApplyRegionBounds(bounds);
                _areaFrame.Show();
            }
            // While hidden for capture, the frame keeps its last position; RestoreAreaFrame calls
            // back here after clearing the flag so the frame catches up.
            if (!_frameHiddenForCapture)
            {
                _areaFrame?.Update(shape, monitor);
            }
            if (_annotations is null)
            {
                _annotations = new AnnotationOverlayWindow();
                _annotations.Show();
            }
            _annotations.SetArea(shape.Bounds, monitor);
            RefreshFrameEditable();
            if (_areaInfo is null && !_toolboxClosedForScreenshot)
            {
                _areaInfo = new AreaInfoWindow();
                // A size typed into the panel resizes the selected region.
                _areaInfo.SizeApplied += (w, h) => _viewModel.ResizeSelectedRegion(w, h);
                // Changing the tool also toggles frame editing, since an active annotation tool
                // needs clicks to reach the overlay.
                _areaInfo.ToolChanged += tool =>
                {
                    if (_annotations is not null)
                    {
                        _annotations.Tool = tool;
                    }
                    RefreshFrameEditable();
                };
                // The size value goes to whichever of the text, arrow or box tools is active; with
                // any other tool it is dropped.
                _areaInfo.AnnotationSizeChanged += size =>
                {
                    if (_annotations is null)
                    {
                        return;
                    }
                    if (_annotations.Tool == AnnotationTool.Text)
                    {
                        _annotations.TextSize = size;
                    }
                    else if (_annotations.Tool == AnnotationTool.Arrow)
                    {
                        _annotations.ArrowSize = size;
                    }
                    else if (_annotations.Tool == AnnotationTool.Box)
                    {
                        _annotations.BoxSize = size;
                    }
                };
                _areaInfo.BoxFilledChanged += filled =>
                {
                    if (_annotations is not null)
                    {
                        _annotations.BoxFilled = filled;
                    }
                };
                _areaInfo.ColorChanged += color =>
                {
                    if (_annotations is not null)
                    {
                        _annotations.InkColor = color;
                    }
                };
                // Reports success back to the panel; a failed load shows a warning box owned by
                // this window and returns false.
                _areaInfo.MaskLoader = path =>
                {
                    if (_annotations is null)
                    {
                        return false;
                    }
                    if (!_annotations.LoadMask(path, out var error))
                    {
                        System.Windows.MessageBox.Show(this, "PNG tidak bisa dimuat: " + error,
                            "ScreenCraft", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    return true;
                };
                _areaInfo.MaskClearRequested += () => _annotations?.ClearMask();
                _areaInfo.HideFrameInCapture = _viewModel.Settings.HideAreaFrameInCapture;
                // This option is written to settings and saved at once, not through the settings
                // dialog.
                _areaInfo.HideFrameChanged += hide =>
                {
                    _viewModel.Settings.HideAreaFrameInCapture = hide;
                    SettingsStore.Save(_viewModel.Settings);
                };
                _areaInfo.UndoRequested += () => _annotations?.Undo();
                _areaInfo.ClearRequested += () => _annotations?.Clear();
                // Dismissing the area closes every indicator window but keeps the selected shape.
                _areaInfo.DismissRequested += () =>
                {
                    _areaDismissed = true;
                    CloseAreaIndicator();
                };
                _areaInfo.Show();
            }
            // The panel allows shape edits only when no session is active.
            _areaInfo?.SetShape(shape, monitor, editable: !_viewModel.IsSessionActive);
        });
    }

    // Saat sesi berjalan atau alat anotasi aktif, bingkai tidak bisa diedit:
    // klik harus masuk ke overlay penggambar (panel info tetap bisa dipakai).
    private void RefreshFrameEditable()
    {
        // The frame is editable only outside a session, and only when there is no overlay or no
        // annotation tool is chosen.
        _areaFrame?.SetEditable(!_viewModel.IsSessionActive
            && (_annotations is null || _annotations.Tool == AnnotationTool.None));
    }

    private async Task<bool> HideAreaFrameForCaptureAsync()
    {
        // Returns false when hiding is turned off, no frame exists or the frame is already hidden,
        // so the result reports whether this call hid it; the 120 ms wait happens before true is
        // returned.
        if (!_viewModel.Settings.HideAreaFrameInCapture
            || _areaFrame is null || _frameHiddenForCapture)
        {
            return false;
        }
        _frameHiddenForCapture = true;
        _areaFrame.Hide();
        await Task.Delay(120);
        return true;
    }

    private void RestoreAreaFrame()
    {
        // UpdateAreaIndicator runs before Show, so the frame is repositioned to the current shape
        // before it reappears.
        if (!_frameHiddenForCapture)
        {
            return;
        }
        _frameHiddenForCapture = false;
        UpdateAreaIndicator();
        _areaFrame?.Show();
    }

    // Screenshot menutup toolbox. Jika toolbox dibuka dari hotkey mode tray,
    // toolbox juga ditutup agar setelah selesai kembali ke tray.
    private void CloseAreaToolbox()
    {
        // Only outside a session does a screenshot also close the recording toolbar and leave
        // toolbox mode. CloseToolbar detaches OnToolbarClosed first, so this close neither
        // dismisses the area nor restores the window. The flag then tells CloseAreaAfterScreenshot
        // to do the restore.
        _toolboxClosedForScreenshot = true;
        if (!_viewModel.IsSessionActive && _toolbar is not null)
        {
            CloseToolbar();
            _toolbarMode = false;
            _toolbarClosedForScreenshot = true;
        }
        // The fields are cleared before the windows close; the annotation overlay stays open.
        var info = _areaInfo;
        var frame = _areaFrame;
        _areaInfo = null;
        _areaFrame = null;
        _frameHiddenForCapture = false;
        try { info?.Close(); } catch { }
        try { frame?.Close(); } catch { }
    }

    // Setelah screenshot selesai: area ditandai selesai, indikator ditutup, dan
    // jendela utama dipulihkan bila toolbox ditutup untuk screenshot.
    private void CloseAreaAfterScreenshot()
    {
        // Marking the area dismissed stops later property changes from reopening the indicator
        // until a region is picked or the toolbox is opened again.
        _areaDismissed = true;
        CloseAreaIndicator();
        if (_toolbarClosedForScreenshot)
        {
            _toolbarClosedForScreenshot = false;
            RestoreFromTray();
        }
    }

    private void CloseAreaIndicator()
    {
        // All three fields are cleared first, and each Close has its own try so that a failure in
        // one still closes the others.
        _frameHiddenForCapture = false;
        var frame = _areaFrame;
        var info = _areaInfo;
        var ann = _annotations;
        _areaFrame = null;
        _areaInfo = null;
        _annotations = null;
        try { ann?.Close(); } catch { }
        try { frame?.Close(); } catch { }
        try { info?.Close(); } catch { }
    }

    private void ShowToolbar()
    {
        _toolbar = new RecordingToolbarWindow(_viewModel);
        // Catches closes started by the user; CloseToolbar detaches this handler before closing
        // the toolbar itself.
        _toolbar.Closed += OnToolbarClosed;
        _toolbar.Show();
    }

    private void OnToolbarClosed(object? sender, EventArgs e)
    {
        _toolbar = null;
        _toolbarMode = false;
        // X pada toolbar menyembunyikan semua indikator; area tetap dipilih
        // (SelectedShape tidak direset).
        _areaDismissed = true;
        CloseAreaIndicator();
        // Closing the toolbar while recording or paused sets _toolbarDismissed, so it is not
        // reopened until the session ends; otherwise the main window is restored.
        var midSession = _viewModel.Controller.State is RecorderState.Recording
            or RecorderState.Paused;
        _toolbarDismissed = midSession;
        if (!midSession)
        {
            RestoreFromTray();
        }
    }

    private void ShowRecordingDone(string path, TimeSpan duration)
    {
        // Queued with BeginInvoke, so the modal dialog does not block the caller. The video editor
        // opens only when the user chose Edit, and each export from it is reported to the view
        // model.
        Dispatcher.BeginInvoke(() =>
        {
            var done = new RecordingDoneWindow(path, duration);
            done.ShowDialog();
            if (!done.EditRequested)
            {
                return;
            }
            var editor = new VideoEditorWindow(path);
            editor.Exported += () => _viewModel.NotifyFileSaved();
            editor.Show();
        });
    }

    private void OnOpenToolbar(object sender, RoutedEventArgs e) => OpenToolbox();

    private void OpenToolbox()
    {
        // Clears both dismissal flags, reuses an open toolbar if there is one, draws the area
        // indicator, enters toolbox mode and hides the main window.
        _toolbarDismissed = false;
        if (_toolbar is null)
        {
            ShowToolbar();
        }
        _areaDismissed = false;
        UpdateAreaIndicator();
        _toolbarMode = true;
        Hide();
    }

    private void CloseToolbar()
    {
        if (_toolbar is null)
        {
            return;
        }
        // Detaching first keeps this close from running OnToolbarClosed, which would dismiss the
        // area and restore the window.
        _toolbar.Closed -= OnToolbarClosed;
        try { _toolbar.Close(); } catch { }
        _toolbar = null;
    }

    // Sembunyikan jendela utama sebentar agar tidak ikut direkam/diambil.
    private async Task<bool> HideForCaptureAsync()
    {
        // Returns false when the window was already hidden, so the result reports whether this
        // call hid it; the 350 ms wait follows the hide.
        if (!IsVisible)
        {
            return false;
        }
        Hide();
        await Task.Delay(350);
        return true;
    }

    /// <summary>Memasukkan aplikasi ke tray (sedang merekam / luar sesi).</summary>
    private void HideToTray()
    {
        // Called when recording starts; the tray then shows the recording state.
        Hide();
        _tray?.ShowRecordingState(true);
    }

    private void RestoreFromTray()
    {
        // The tray indicator is cleared even when the window is already visible.
        _tray?.ShowRecordingState(false);
        if (IsVisible)
        {
            return;
        }
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private async Task ShowCountdownAsync(int seconds)
    {
        // Zero or negative seconds skip the countdown window entirely.
        if (seconds <= 0)
        {
            return;
        }
        var countdown = new CountdownWindow(seconds);
        await countdown.RunAsync();
    }

    private void OpenAnnotationEditor(string imagePath)
    {
        try
        {
            // The editor is owned by this window only while it is visible; an exception while
            // opening it becomes a warning.
            new AnnotationWindow(imagePath, _viewModel.Settings)
            {
                Owner = IsVisible ? this : null,
            }.Show();
        }
        catch (Exception ex)
        {
            _viewModel.Warnings.Add("Editor anotasi gagal dibuka: " + ex.Message);
        }
    }

    private void OpenNoteDetail(string text)
    {
        new NoteDetailWindow(text)
        {
            Owner = IsVisible ? this : null,
        }.ShowDialog();
    }

    private void OnBrowseOutputFolder(object sender, RoutedEventArgs e)
    {
        // Starts in the configured output folder when it exists, otherwise in the default folder;
        // cancelling leaves the setting unchanged.
        var dialog = new OpenFolderDialog
        {
            Title = "Pilih folder penyimpanan",
            InitialDirectory = Directory.Exists(_viewModel.Settings.Output.Directory)
                ? _viewModel.Settings.Output.Directory
                : AppPaths.DefaultOutputDirectory,
        };
        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.OutputDirectory = dialog.FolderName;
        }
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e) => OpenSettingsDialog();

    private void OpenSettingsDialog()
    {
        var dialog = new SettingsWindow(_viewModel.Settings)
        {
            Owner = IsVisible ? this : null,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // On OK the settings are saved, all hotkeys are unregistered and registered again with the
        // new keys, and then the view model is notified.
        if (dialog.ShowDialog() == true)
        {
            SettingsStore.Save(_viewModel.Settings);
            _hotkeys?.UnregisterAll();
            RegisterHotkeys();
            _viewModel.OnSettingsSaved();
        }
    }

    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // While recording or paused, Cancel keeps the window open. Yes cancels this close, stops
        // the recorder on a worker thread and calls Close again, which repeats this check with the
        // recorder's new state. No falls through to shutdown without stopping first.
        var state = _viewModel.Controller.State;
        if (state is RecorderState.Recording or RecorderState.Paused)
        {
            var answer = System.Windows.MessageBox.Show(this,
                "Rekaman masih berjalan. Hentikan dan simpan sekarang?", "ScreenCraft",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (answer == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                await Task.Run(() => _viewModel.Controller.StopAsync());
                Close();
                return;
            }
        }
        // Closes the overlays, releases the click hook, hotkeys and tray, closes the toolbar and
        // disposes the view model before shutting the application down.
        CloseAreaIndicator();
        _clickHook.Dispose();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        CloseToolbar();
        await _viewModel.DisposeAsync();
        System.Windows.Application.Current.Shutdown();
    }
}
