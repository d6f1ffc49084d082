/*
 * Drives the main window of a screen recorder. It holds the chosen target (monitor, window or
 * drawn shape) and the audio, webcam, cursor and output settings, and exposes them as bindable
 * properties and commands. Setters write straight into the loaded AppSettings and announce every
 * property derived from them. Target changes also re-evaluate the commands and schedule a new
 * still preview. Recording is handed to a RecordingController whose state, finish and progress
 * events reach the UI thread through Dispatch. Two dispatcher timers poll live statistics and
 * audio peaks, and view actions are injected as delegate properties that are skipped when null.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenCraft.Core;
using ScreenCraft.Core.Audio;
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Encoding;
using ScreenCraft.Core.Imaging;
using ScreenCraft.Core.Interop;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;
using ScreenCraft.Core.Storage;
using ScreenCraft.Core.Webcam;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using ScreenCraft.App.Services;
using ScreenCraft.App.Views;
using ScreenCraft.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Point = System.Windows.Point;

namespace ScreenCraft.App.ViewModels;

public sealed class MainViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Number of newest output files that the recent-file scan returns and the recent list shows.
    /// </summary>
    private const int RecentCount = 4;

    /// <summary>
    /// Age after which OnFastTick requests a new still preview. This only happens when the capture
    /// border can be hidden and that setting is on.
    /// </summary>
    private static readonly TimeSpan PreviewAutoRefresh = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Owns the recording session. Its StateChanged, Finished and PostProgress handlers are
    /// attached in the constructor, and each one wraps its work in Dispatch.
    /// </summary>
    private readonly RecordingController _controller = new();
    /// <summary>
    /// The live level meters for the preview panel, one for the microphone and one for system
    /// audio. They are separate from the recording and restart whenever the device, the audio flags
    /// or PreviewActive change.
    /// </summary>
    private readonly AudioLevelMonitor _micMonitor = new();
    private readonly AudioLevelMonitor _systemMonitor = new();
    /// <summary>
    /// Shows the selected camera in the picture-in-picture box. It is stopped during sessions,
    /// during busy controller phases and while the preview is inactive.
    /// </summary>
    private readonly WebcamPreview _webcamPreview = new();
    /// <summary>
    /// Ticks every 250 ms between the Recording state and the next Idle or Failed state, copying
    /// controller statistics into the status texts.
    /// </summary>
    private readonly DispatcherTimer _ticker;
    /// <summary>
    /// Ticks every 100 ms from construction until disposal. It drives the audio meters, the cursor
    /// ring and the timed preview refresh.
    /// </summary>
    private readonly DispatcherTimer _fastTimer;
    private CaptureMode _mode = CaptureMode.Region;
    private MonitorInfo? _selectedMonitor;
    private WindowInfo? _selectedWindow;
    private string _statusText = "Siap";
    private string _elapsedText = "00:00:00";
    private string _statsText = string.Empty;
    private string _lastOutputPath = string.Empty;
    private string _postProgressText = string.Empty;
    private string _toolbarStats = string.Empty;
    private string _processingText = string.Empty;
    private bool _processingIndeterminate = true;
    private CaptureShape? _selectedShape;
    private SelectorMode _regionShape = SelectorMode.Rectangle;
    private AudioDeviceInfo? _micDevice;
    private AudioDeviceInfo? _systemDevice;
    private WebcamDeviceInfo? _webcamDevice;
    private bool _isBusy;
    /// <summary>
    /// Stays false while the constructor loads devices. Device setters therefore only record IDs,
    /// and SchedulePreview does nothing until everything is loaded.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set after a successful recording. Together with _lastLagged it selects the variant of
    /// StatusDetail that reports no lagged frames.
    /// </summary>
    private bool _hadRecording;
    /// <summary>
    /// Lagged-frame count from the most recent statistics tick.
    /// </summary>
    private long _lastLagged;
    private bool _audioExpanded;
    private bool _webcamExpanded;
    private bool _cursorExpanded;
    private bool _outputExpanded;
    private string _ffmpegBadgeText = "Memeriksa ffmpeg...";
    private bool _ffmpegReady;
    private string _hotkeyRecordText = string.Empty;
    private string _hotkeyScreenshotText = string.Empty;
    private string _hotkeyPauseText = string.Empty;
    private BitmapSource? _previewImage;
    /// <summary>
    /// Size of the last preview frame. The 16 by 9 defaults give the preview area an aspect ratio
    /// before the first capture arrives.
    /// </summary>
    private int _previewWidth = 16;
    private int _previewHeight = 9;
    /// <summary>
    /// Width in screen pixels of the captured source. It starts at 1 and is always stored as at
    /// least 1, so PreviewScale never divides by zero.
    /// </summary>
    private int _previewSourceWidth = 1;
    private string _previewMessage = "Pilih target untuk melihat pratinjau.";
    private bool _previewLoading;
    /// <summary>
    /// Incremented for each scheduled capture. A background capture publishes its result only if
    /// the counter still equals the value it took, so a slow older capture cannot overwrite a newer
    /// one.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// Token source of the pending capture. It is cancelled whenever a new capture is scheduled, a
    /// recording starts, or the view model is disposed.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Screen rectangle the current preview image was captured from, used to map the mouse position
    /// onto the preview.
    /// </summary>
    private PixelRect _targetBounds;
    /// <summary>
    /// Time of the last finished or failed capture. MinValue makes the first auto-refresh check
    /// pass at once.
    /// </summary>
    private DateTime _lastPreviewAt = DateTime.MinValue;
    private bool _previewActive = true;
    /// <summary>
    /// Queried once, at construction. The auto-refresh in OnFastTick depends on it.
    /// </summary>
    private readonly bool _canHideBorder = WinRtInterop.CanHideCaptureBorder();
    private BitmapSource? _webcamImage;
    /// <summary>
    /// Last webcam error already reported, so the same text is not added to Warnings again each
    /// time the preview restarts.
    /// </summary>
    private string? _lastWebcamError;
    private bool _cursorVisible;
    private double _cursorLeft;
    private double _cursorTop;
    private double _processingFraction;
    /// <summary>
    /// Negative infinity stands for silence. Smooth and the meter properties work in decibels.
    /// </summary>
    private double _micDb = double.NegativeInfinity;
    private double _systemDb = double.NegativeInfinity;

    public int[] FrameRateOptions { get; } = { 15, 24, 30, 60 };

    public ObservableCollection<MonitorInfo> Monitors { get; } = new();

    public ObservableCollection<WindowInfo> Windows { get; } = new();

    public ObservableCollection<AudioDeviceInfo> MicDevices { get; } = new();

    public ObservableCollection<AudioDeviceInfo> SystemDevices { get; } = new();

    public ObservableCollection<WebcamDeviceInfo> WebcamDevices { get; } = new();

    public ObservableCollection<string> Warnings { get; } = new();

    public ObservableCollection<RecentFileItem> RecentFileItems { get; } = new();

    public AppSettings Settings { get; }

    /// <summary>
    /// Runs the interactive picker with a selector mode and the default corner radius, and returns
    /// a selection or null. While the delegate is null, picking does nothing.
    /// </summary>
    public Func<SelectorMode, int, Task<SelectionResult?>>? RegionPicker { get; set; }

    public Action<string>? OpenAnnotationEditor { get; set; }

    public Func<int, Task>? ShowCountdown { get; set; }

    public Action<string>? ShowNoteDetail { get; set; }

    public RecordingController Controller => _controller;

    /// <summary>
    /// Raised only when the picker returns a drawn shape, not for window or monitor picks.
    /// </summary>
    public event Action? RegionPicked;

    /// <summary>
    /// Keeps the top-left corner and changes only the size. For example, on a monitor whose right
    /// edge is 1920 with the area starting at left 500, a requested width of 1501 becomes 1420, and
    /// a width of 5 becomes 16. Freeform shapes and an empty selection are left unchanged.
    /// </summary>
    public void ResizeSelectedRegion(int width, int height)
    {
        CaptureShape? shape = SelectedShape;
        if (shape is null || shape.Kind == ShapeKind.Freeform)
        {
            return;
        }

        PixelRect bounds = shape.Bounds;
        // Without a matching monitor, the upper limit falls back to 16384.
        MonitorInfo? monitor = MonitorEnumerator.BestMatchFor(bounds);
        int maxWidth = monitor is not null ? monitor.Bounds.Right - bounds.Left : 16384;
        int maxHeight = monitor is not null ? monitor.Bounds.Bottom - bounds.Top : 16384;
        // Clearing bit 0 rounds odd values down, so 1001 becomes 1000. The inner Max keeps the
        // upper bound from dropping below the lower bound of 16.
        width = Math.Clamp(width & ~1, 16, Math.Max(16, maxWidth & ~1));
        height = Math.Clamp(height & ~1, 16, Math.Max(16, maxHeight & ~1));

        PixelRect target = new(bounds.Left, bounds.Top, width, height);
        // Shapes are replaced rather than mutated, so the SelectedShape setter sees a new value
        // and runs the target-dependent refresh. A rounded rectangle keeps its corner radius, and
        // any other shape kind is kept as it was.
        SelectedShape = shape switch
        {
            RectangleShape rectangle => new RectangleShape(target, rectangle.CornerRadius),
            EllipseShape => new EllipseShape(target),
            _ => shape,
        };
    }

    /// <summary>
    /// Queried by BuildOptions only in region mode.
    /// </summary>
    public Func<OverlayImage?>? OverlayProvider { get; set; }

    /// <summary>
    /// Returns whether the window was actually hidden. TakeScreenshotAsync uses that answer to
    /// decide whether to show the window again.
    /// </summary>
    public Func<Task<bool>>? HideWindow { get; set; }

    public Action? ShowWindow { get; set; }

    public Action? OpenSettings { get; set; }

    /// <summary>
    /// Returns whether the area frame was hidden, and is used the same way as HideWindow.
    /// </summary>
    public Func<Task<bool>>? HideAreaFrame { get; set; }

    public Action? ShowAreaFrame { get; set; }

    /// <summary>Dipanggil sebelum screenshot diambil.</summary>
    public Action? ScreenshotStarting { get; set; }

    public Action? ScreenshotFinished { get; set; }

    /// <summary>
    /// Geser area yang dipilih supaya tidak keluar dari layar tempat ia berada. Dipakai setelah
    /// bingkai area digeser: tanpa dikekang, area bisa keluar dari layar.
    /// </summary>
    public void ApplyRegionBounds(PixelRect requested)
    {
        CaptureShape? shape = SelectedShape;
        if (shape is null || shape.Kind == ShapeKind.Freeform)
        {
            return;
        }

        // The monitor is chosen from where the shape is now, not from the requested rectangle.
        // When a monitor is found, the requested position is held inside that screen.
        MonitorInfo? monitor = MonitorEnumerator.BestMatchFor(shape.Bounds);
        int left = requested.Left, top = requested.Top;
        int width = requested.Width & ~1, height = requested.Height & ~1;

        if (monitor is not null)
        {
            PixelRect area = monitor.Bounds;
            // Left and top stay inside the monitor with at least 16 pixels to spare, then width
            // and height are cut to the even room that remains. Example: on a monitor spanning 0
            // to 1920, a requested left of 1850 with width 200 gives left 1850 and width 70.
            left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - 16));
            top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - 16));
            width = Math.Min(width, (area.Right - left) & ~1);
            height = Math.Min(height, (area.Bottom - top) & ~1);
        }

        // The 16-pixel floor is applied after the monitor cut, so it also holds when no monitor
        // matched.
        width = Math.Max(16, width);
        height = Math.Max(16, height);
        PixelRect target = new(left, top, width, height);
        // An unchanged rectangle returns early, which avoids property notices and a rescheduled
        // preview for a drag that moved nothing.
        if (target == shape.Bounds)
        {
            return;
        }

        SelectedShape = shape switch
        {
            RectangleShape rectangle => new RectangleShape(target, rectangle.CornerRadius),
            EllipseShape => new EllipseShape(target),
            _ => shape,
        };
    }

    public RelayCommand PickRegionCommand { get; }

    public RelayCommand RefreshWindowsCommand { get; }

    public AsyncRelayCommand ToggleRecordingCommand { get; }

    public RelayCommand TogglePauseCommand { get; }

    public AsyncRelayCommand ScreenshotCommand { get; }

    public RelayCommand GrabFrameCommand { get; }

    public RelayCommand OpenOutputFolderCommand { get; }

    public RelayCommand RefreshPreviewCommand { get; }

    public RelayCommand ShowNoteDetailCommand { get; }

    public RelayCommand ClearNotesCommand { get; }

    public ParamCommand PlayFileCommand { get; }

    public ParamCommand RevealFileCommand { get; }

    public ParamCommand EditImageCommand { get; }

    public ParamCommand QuickSelectCommand { get; }

    public RelayCommand OpenSettingsCommand { get; }

    /// <summary>
    /// Settings are loaded first, because the command predicates and all device lookups below read
    /// from them.
    /// </summary>
    public MainViewModel()
    {
        Settings = SettingsStore.Load();

        // Commands that change the target or the preview are disabled while recording or paused,
        // and RefreshCommands re-evaluates them on every controller state change. The picker's
        // task is started without being awaited.
        PickRegionCommand = new RelayCommand(() => PickRegionAsync(), () => !IsSessionActive);
        RefreshWindowsCommand = new RelayCommand(RefreshWindows, () => !IsSessionActive);
        ToggleRecordingCommand = new AsyncRelayCommand(ToggleRecordingAsync);
        TogglePauseCommand = new RelayCommand(TogglePause, () => IsRecording || IsPaused);
        // Disabled while a screenshot is in progress, so a second screenshot cannot overlap the
        // first.
        ScreenshotCommand = new AsyncRelayCommand(TakeScreenshotAsync, () => !IsBusy);
        GrabFrameCommand = new RelayCommand(GrabFrame, () => IsRecording || IsPaused);
        OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder);
        RefreshPreviewCommand = new RelayCommand(() => SchedulePreview(immediate: true), () => !IsSessionActive);
        ShowNoteDetailCommand = new RelayCommand(() => ShowNoteDetail?.Invoke(NoteDetail), () => HasNotes);
        ClearNotesCommand = new RelayCommand(() => Warnings.Clear(), () => HasNotes);
        QuickSelectCommand = new ParamCommand(p => QuickSelectAsync(p as string));
        OpenSettingsCommand = new RelayCommand(() => OpenSettings?.Invoke());
        PlayFileCommand = new ParamCommand(p => OpenWithShell(p as string));
        RevealFileCommand = new ParamCommand(p => RevealInExplorer(p as string));
        EditImageCommand = new ParamCommand(p =>
        {
            if (p is string path)
            {
                OpenAnnotationEditor?.Invoke(path);
            }
        });

        // Each handler marshals its work through Dispatch, so these events may be raised from any
        // thread.
        _controller.StateChanged += OnControllerStateChanged;
        _controller.Finished += OnControllerFinished;
        _controller.PostProgress += OnPostProgress;
        Warnings.CollectionChanged += OnWarningsChanged;

        // A new camera bitmap replaces the stored one and triggers a relayout, because PipHeight
        // depends on the bitmap's aspect ratio.
        _webcamPreview.BitmapChanged += bitmap =>
        {
            _webcamImage = bitmap;
            Raise(nameof(WebcamImage));
            RaisePipLayout();
        };

        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _ticker.Tick += (_, _) => UpdateLiveStats();

        _fastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _fastTimer.Tick += (_, _) => OnFastTick();

        // Order matters here. Devices are loaded while _initialized is still false, so their
        // setters only record IDs. The monitors and the webcam preview are then started once
        // explicitly, and the first preview is captured immediately.
        LoadDevices();
        RefreshHotkeyText();
        _initialized = true;
        RestartMicMonitor();
        RestartSystemMonitor();
        SyncWebcamPreview();
        // Both refreshes run without being awaited, and their results land on bound properties
        // when they finish.
        _ = RefreshSystemStatusAsync();
        _ = RefreshRecentAsync();
        SchedulePreview(immediate: true);
        _fastTimer.Start();
    }

    // ===== Mode & target ===================================================

    public CaptureMode Mode
    {
        get => _mode;
        set
        {
            // Only a value that Set reports as changed continues to the mode notices and the
            // target refresh.
            if (!Set(ref _mode, value))
            {
                return;
            }

            Raise(nameof(IsFullScreenMode));
            Raise(nameof(IsWindowMode));
            Raise(nameof(IsRegionMode));
            RaiseTargetDependent();
        }
    }

    public bool IsFullScreenMode => Mode == CaptureMode.FullScreen;

    public bool IsWindowMode => Mode == CaptureMode.Window;

    public bool IsRegionMode => Mode == CaptureMode.Region;

    public MonitorInfo? SelectedMonitor
    {
        get => _selectedMonitor;
        set { if (Set(ref _selectedMonitor, value)) { RaiseTargetDependent(); } }
    }

    public WindowInfo? SelectedWindow
    {
        get => _selectedWindow;
        set { if (Set(ref _selectedWindow, value)) { RaiseTargetDependent(); } }
    }

    public CaptureShape? SelectedShape
    {
        get => _selectedShape;
        private set { if (Set(ref _selectedShape, value)) { RaiseTargetDependent(); } }
    }

    public SelectorMode RegionShape
    {
        get => _regionShape;
        set => Set(ref _regionShape, value);
    }

    /// <summary>
    /// Both recording and screenshots need a target for the current mode. This value gates
    /// ToggleRecordingAsync, TakeScreenshotAsync and the preview.
    /// </summary>
    public bool CanStart => Mode switch
    {
        CaptureMode.FullScreen => SelectedMonitor is not null,
        CaptureMode.Window => SelectedWindow is not null,
        CaptureMode.Region => SelectedShape is not null,
        _ => false,
    };

    public string TargetSummary => Mode switch
    {
        CaptureMode.FullScreen => SelectedMonitor?.ToString() ?? "Belum ada layar dipilih",
        CaptureMode.Window => SelectedWindow?.ToString() ?? "Belum ada window dipilih",
        CaptureMode.Region => SelectedShape is null ? "Belum ada area dipilih" : $"{ShapeLabel(SelectedShape.Kind)} · {SelectedShape.Bounds}",
        _ => string.Empty,
    };

    private static string ShapeLabel(ShapeKind kind) => kind switch
    {
        ShapeKind.Rectangle => "Kotak rounded",
        ShapeKind.Ellipse => "Elips / bulat",
        ShapeKind.Freeform => "Bentuk bebas",
        _ => "Kotak",
    };

    /// <summary>
    /// Screen rectangle of the current target, or the empty default rectangle when nothing is
    /// selected.
    /// </summary>
    private PixelRect CurrentTargetBounds() => Mode switch
    {
        CaptureMode.FullScreen => SelectedMonitor?.Bounds ?? default,
        CaptureMode.Window => SelectedWindow?.Bounds ?? default,
        CaptureMode.Region => SelectedShape?.Bounds ?? default,
        _ => default,
    };

    // ===== Audio ===========================================================

    public AudioDeviceInfo? MicDevice
    {
        get => _micDevice;
        set
        {
            if (!Set(ref _micDevice, value))
            {
                return;
            }

            // The device ID goes into settings immediately, so BuildOptions passes it on. The
            // meter restarts only after construction has finished.
            Settings.Audio.MicDeviceId = value?.Id;
            if (_initialized)
            {
                RestartMicMonitor();
            }
        }
    }

    public AudioDeviceInfo? SystemDevice
    {
        get => _systemDevice;
        set
        {
            if (!Set(ref _systemDevice, value))
            {
                return;
            }

            Settings.Audio.SystemDeviceId = value?.Id;
            if (_initialized)
            {
                RestartSystemMonitor();
            }
        }
    }

    /// <summary>
    /// Neither flag is stored directly; both are kept only as the derived mix mode. Each setter
    /// therefore passes the other flag's current value to ApplyAudioMode.
    /// </summary>
    public bool UseMic
    {
        get => Settings.Audio.NeedsMic;
        set => ApplyAudioMode(value, UseSystemAudio);
    }

    public bool UseSystemAudio
    {
        get => Settings.Audio.NeedsSystem;
        set => ApplyAudioMode(UseMic, value);
    }

    public bool SeparateAudioTracks
    {
        get => Settings.Audio.Mode == AudioMixMode.SeparateTracks;
        set
        {
            // Separate tracks only apply when both sources are on. Otherwise the request is
            // ignored and nothing is announced.
            if (!UseMic || !UseSystemAudio)
            {
                return;
            }

            Settings.Audio.Mode = value ? AudioMixMode.SeparateTracks : AudioMixMode.Mixed;
            Raise(nameof(SeparateAudioTracks));
            Raise(nameof(AudioSummary));
        }
    }

    public string AudioSummary
    {
        get
        {
            bool mic = UseMic;
            bool system = UseSystemAudio;
            var summary = mic switch
            {
                true when system => "Mikrofon & System audio aktif",
                true => "Mikrofon aktif",
                false when system => "System audio aktif",
                _ => "Tanpa audio",
            };

            // The two-track suffix can only appear with both sources on, since SeparateTracks
            // survives only in that case.
            return SeparateAudioTracks ? summary + " · 2 track" : summary;
        }
    }

    /// <summary>
    /// A disabled source reads as negative infinity, so its meter shows empty regardless of the
    /// last measured peak.
    /// </summary>
    public double MicLevel => AudioLevel.ToMeterFraction(UseMic ? _micDb : double.NegativeInfinity);

    public double SystemLevel => AudioLevel.ToMeterFraction(UseSystemAudio ? _systemDb : double.NegativeInfinity);

    public string MicDbText => UseMic ? AudioLevel.FormatDb(_micDb) : "Nonaktif";

    public string SystemDbText => UseSystemAudio ? AudioLevel.FormatDb(_systemDb) : "Nonaktif";

    /// <summary>
    /// The mix mode is derived from the two flags. When both are on, an existing SeparateTracks
    /// choice is kept, and otherwise the mode becomes Mixed.
    /// </summary>
    private void ApplyAudioMode(bool mic, bool system)
    {
        // Example: with both sources on and SeparateTracks chosen, turning the mic off gives
        // SystemOnly. Turning it back on gives Mixed, because the earlier SeparateTracks choice
        // was overwritten in between.
        Settings.Audio.Mode = (mic, system) switch
        {
            (true, true) => Settings.Audio.Mode == AudioMixMode.SeparateTracks
                ? AudioMixMode.SeparateTracks
                : AudioMixMode.Mixed,
            (true, false) => AudioMixMode.MicOnly,
            (false, true) => AudioMixMode.SystemOnly,
            _ => AudioMixMode.None,
        };

        // Every dependent property is announced, including the meters, because toggling a source
        // switches its meter and text between live values and the disabled state.
        Raise(nameof(UseMic));
        Raise(nameof(UseSystemAudio));
        Raise(nameof(SeparateAudioTracks));
        Raise(nameof(AudioSummary));
        Raise(nameof(MicDbText));
        Raise(nameof(SystemDbText));
        Raise(nameof(MicLevel));
        Raise(nameof(SystemLevel));

        if (_initialized)
        {
            RestartMicMonitor();
            RestartSystemMonitor();
        }
    }

    private void RestartMicMonitor()
    {
        // The monitor always stops first and the level resets to silence, so the meter drops at
        // once. It starts again only for an enabled source while the preview is active.
        _micMonitor.Stop();
        _micDb = double.NegativeInfinity;
        if (UseMic && _previewActive)
        {
            _micMonitor.Start(loopback: false, Settings.Audio.MicDeviceId);
        }
    }

    private void RestartSystemMonitor()
    {
        _systemMonitor.Stop();
        _systemDb = double.NegativeInfinity;
        if (UseSystemAudio && _previewActive)
        {
            _systemMonitor.Start(loopback: true, Settings.Audio.SystemDeviceId);
        }
    }

    /// <summary>
    /// The level rises instantly but falls by at most 3 dB per call, which is 30 dB per second with
    /// the 100 ms fast timer. Example: at -10 dB, a new peak of -40 dB gives -13 dB. Values at or
    /// below -60 dB collapse to negative infinity, the silence value.
    /// </summary>
    private static double Smooth(double current, double peakLinear)
    {
        double next = AudioLevel.ToDb(peakLinear);
        // When current is negative infinity, current - 3 stays negative infinity, so the new
        // reading is taken as it is.
        double smoothed = next > current ? next : Math.Max(next, current - 3);
        return smoothed <= -60 ? double.NegativeInfinity : smoothed;
    }

    // ===== Webcam ==========================================================

    public WebcamDeviceInfo? WebcamDevice
    {
        get => _webcamDevice;
        set
        {
            if (!Set(ref _webcamDevice, value))
            {
                return;
            }

            // A camera change forces a restart even when the preview is already running, so the
            // new device takes effect.
            Settings.Webcam.DeviceId = value?.Id;
            if (_initialized)
            {
                SyncWebcamPreview(forceRestart: true);
            }
        }
    }

    public bool WebcamEnabled
    {
        get => Settings.Webcam.Enabled;
        set
        {
            Settings.Webcam.Enabled = value;
            Raise(nameof(WebcamEnabled));
            Raise(nameof(WebcamSummary));
            RaisePipLayout();
            SyncWebcamPreview();
        }
    }

    public PipShape WebcamShape
    {
        get => Settings.Webcam.Shape;
        set
        {
            Settings.Webcam.Shape = value;
            Raise(nameof(WebcamShape));
            Raise(nameof(WebcamSummary));
            RaisePipLayout();
        }
    }

    public PipCorner WebcamCorner
    {
        get => Settings.Webcam.Corner;
        set
        {
            Settings.Webcam.Corner = value;
            Raise(nameof(WebcamCorner));
            Raise(nameof(WebcamSummary));
            RaisePipLayout();
        }
    }

    public bool WebcamMirror
    {
        get => Settings.Webcam.Mirror;
        set
        {
            Settings.Webcam.Mirror = value;
            Raise(nameof(WebcamMirror));
            Raise(nameof(WebcamSummary));
            RaisePipLayout();
        }
    }

    /// <summary>
    /// A shape or corner value outside the listed cases is labelled as square and bottom-right.
    /// </summary>
    public string WebcamSummary
    {
        get
        {
            if (!WebcamEnabled)
            {
                return "Nonaktif";
            }

            string shape = Settings.Webcam.Shape switch
            {
                PipShape.Rounded => "Rounded",
                PipShape.Circle => "Bulat",
                _ => "Kotak",
            };
            string corner = Settings.Webcam.Corner switch
            {
                PipCorner.TopLeft => "Kiri atas",
                PipCorner.TopRight => "Kanan atas",
                PipCorner.BottomLeft => "Kiri bawah",
                _ => "Kanan bawah",
            };
            string mirror = Settings.Webcam.Mirror ? " · Cermin" : string.Empty;
            return $"{shape} · {corner}{mirror}";
        }
    }

    public BitmapSource? WebcamImage => _webcamImage;

    private void SyncWebcamPreview(bool forceRestart = false)
    {
        // Any one of these conditions stops the preview and clears the image. The stop call is not
        // awaited.
        if (!WebcamEnabled || WebcamDevice is null || !_previewActive || IsSessionActive || IsBusyState)
        {
            _ = _webcamPreview.StopAsync();
            _webcamImage = null;
            Raise(nameof(WebcamImage));
            RaisePipLayout();
            return;
        }

        // A running preview is left alone unless a restart is forced, so repeated calls from state
        // changes do not reopen the camera.
        if (_webcamPreview.IsRunning && !forceRestart)
        {
            return;
        }

        string? id = WebcamDevice?.Id;
        // The camera starts on the thread pool. Afterwards, a new error text is reported once
        // through Warnings on the UI thread.
        _ = Task.Run(async () =>
        {
            await _webcamPreview.StartAsync(id);
            Dispatch(() =>
            {
                string? error = _webcamPreview.Error;
                if (error is not null && error != _lastWebcamError)
                {
                    _lastWebcamError = error;
                    Warnings.Add("Pratinjau webcam: " + error);
                }
            });
        });
    }

    // ===== Cursor ==========================================================

    public bool CursorShow
    {
        get => Settings.Cursor.ShowCursor;
        set
        {
            Settings.Cursor.ShowCursor = value;
            RaiseCursor();
        }
    }

    public bool CursorHighlight
    {
        get => Settings.Cursor.Highlight;
        set
        {
            Settings.Cursor.Highlight = value;
            RaiseCursor();
        }
    }

    public bool CursorRipple
    {
        get => Settings.Cursor.ClickRipple;
        set
        {
            Settings.Cursor.ClickRipple = value;
            RaiseCursor();
        }
    }

    public bool CursorZoom
    {
        get => Settings.Cursor.ZoomFollow;
        set
        {
            Settings.Cursor.ZoomFollow = value;
            RaiseCursor();
        }
    }

    /// <summary>
    /// Reads true when any cursor effect is on. Setting true while something is already on changes
    /// nothing. Setting true from all-off turns on cursor, highlight and ripple but leaves zoom
    /// off, and setting false turns off all four.
    /// </summary>
    public bool CursorMaster
    {
        get => CursorShow || CursorHighlight || CursorRipple || CursorZoom;
        set
        {
            if (value)
            {
                if (CursorMaster)
                {
                    return;
                }

                Settings.Cursor.ShowCursor = true;
                Settings.Cursor.Highlight = true;
                Settings.Cursor.ClickRipple = true;
            }
            else
            {
                Settings.Cursor.ShowCursor = false;
                Settings.Cursor.Highlight = false;
                Settings.Cursor.ClickRipple = false;
                Settings.Cursor.ZoomFollow = false;
            }

            RaiseCursor();
        }
    }

    public string CursorSummary
    {
        get
        {
            List<string> parts = new();
            if (CursorShow)
            {
                parts.Add("Kursor");
            }

            if (CursorHighlight)
            {
                parts.Add("Sorotan");
            }

            if (CursorRipple)
            {
                parts.Add("Ripple");
            }

            if (CursorZoom)
            {
                parts.Add("Zoom");
            }

            return parts.Count == 0 ? "Nonaktif" : string.Join(" · ", parts) + " aktif";
        }
    }

    /// <summary>
    /// The ring properties are announced too, because CursorRingSize and CursorRingVisible read the
    /// cursor settings.
    /// </summary>
    private void RaiseCursor()
    {
        Raise(nameof(CursorShow));
        Raise(nameof(CursorHighlight));
        Raise(nameof(CursorRipple));
        Raise(nameof(CursorZoom));
        Raise(nameof(CursorMaster));
        Raise(nameof(CursorSummary));
        Raise(nameof(CursorRingSize));
        Raise(nameof(CursorRingVisible));
    }

    // ===== Output ==========================================================

    public string OutputDirectory
    {
        get => Settings.Output.Directory;
        set
        {
            // Null is stored as empty, which RefreshRecentAsync and OpenOutputFolder treat as the
            // default output directory. The recent list is then rescanned for the new folder.
            Settings.Output.Directory = value ?? string.Empty;
            Raise(nameof(OutputDirectory));
            _ = RefreshRecentAsync();
        }
    }

    public int FrameRate
    {
        get => Settings.Output.FrameRate;
        set
        {
            Settings.Output.FrameRate = value;
            Raise(nameof(FrameRate));
            Raise(nameof(OutputSummary));
            // PreviewSubtitle shows the frame rate, so it is refreshed as well.
            Raise(nameof(PreviewSubtitle));
        }
    }

    public ImageFormat ScreenshotFormat
    {
        get => Settings.Output.ScreenshotFormat;
        set
        {
            Settings.Output.ScreenshotFormat = value;
            Raise(nameof(ScreenshotFormat));
            Raise(nameof(OutputSummary));
        }
    }

    public int VideoQuality
    {
        get => Settings.Output.Quality;
        set
        {
            Settings.Output.Quality = value;
            Raise(nameof(VideoQuality));
        }
    }

    public bool WriteMp4
    {
        get => Settings.Output.WriteMp4;
        set
        {
            Settings.Output.WriteMp4 = value;
            Raise(nameof(WriteMp4));
            Raise(nameof(OutputSummary));
        }
    }

    public AlphaQuality AlphaQuality
    {
        get => Settings.Output.AlphaQuality;
        set
        {
            Settings.Output.AlphaQuality = value;
            Raise(nameof(AlphaQuality));
            Raise(nameof(TransparencyHint));
        }
    }

    public bool WriteTransparentWebM
    {
        get => Settings.Output.WriteTransparentWebM;
        set
        {
            Settings.Output.WriteTransparentWebM = value;
            Raise(nameof(WriteTransparentWebM));
            Raise(nameof(TransparencyHint));
            Raise(nameof(OutputSummary));
        }
    }

    /// <summary>
    /// Any screenshot format other than PNG is labelled JPG. With neither video output enabled, a
    /// no-video label takes the place of the video formats.
    /// </summary>
    public string OutputSummary
    {
        get
        {
            List<string> parts = new();
            if (Settings.Output.WriteMp4)
            {
                parts.Add("MP4 (H.264)");
            }

            if (Settings.Output.WriteTransparentWebM)
            {
                parts.Add("WebM alpha");
            }

            if (parts.Count == 0)
            {
                parts.Add("Tanpa video");
            }

            string image = Settings.Output.ScreenshotFormat == ImageFormat.Png ? "PNG" : "JPG";
            return $"{string.Join(" + ", parts)} · {Settings.Output.FrameRate} fps · {image}";
        }
    }

    public string TransparencyHint
    {
        get
        {
            if (!Settings.Output.WriteTransparentWebM)
            {
                return string.Empty;
            }

            // The cases are checked in order. WebM off gives no hint; a non-region target or a
            // missing shape gives one message; a rectangular shape gives another; otherwise the
            // message depends on the alpha quality.
            if (Mode != CaptureMode.Region || SelectedShape is null)
            {
                return "Aktif hanya kalau target berupa region berbentuk non-persegi.";
            }

            if (SelectedShape.IsRectangular)
            {
                return "Bentuk persegi tidak punya area transparan; WebM akan dilewati.";
            }

            return Settings.Output.AlphaQuality == AlphaQuality.Lossless
                ? "Mode Lossless: butuh ruang disk besar untuk intermediate."
                : "WebM dibuat setelah rekaman selesai.";
        }
    }

    // ===== Disclosure groups ==============================================

    public bool AudioExpanded
    {
        get => _audioExpanded;
        set => Set(ref _audioExpanded, value);
    }

    public bool WebcamExpanded
    {
        get => _webcamExpanded;
        set => Set(ref _webcamExpanded, value);
    }

    public bool CursorExpanded
    {
        get => _cursorExpanded;
        set => Set(ref _cursorExpanded, value);
    }

    public bool OutputExpanded
    {
        get => _outputExpanded;
        set => Set(ref _outputExpanded, value);
    }

    public string VersionText => AppVersion.Display;

    public string FfmpegBadgeText
    {
        get => _ffmpegBadgeText;
        private set => Set(ref _ffmpegBadgeText, value);
    }

    public bool FfmpegReady
    {
        get => _ffmpegReady;
        private set => Set(ref _ffmpegReady, value);
    }

    public string HotkeyRecordText
    {
        get => _hotkeyRecordText;
        private set => Set(ref _hotkeyRecordText, value);
    }

    public string HotkeyScreenshotText
    {
        get => _hotkeyScreenshotText;
        private set => Set(ref _hotkeyScreenshotText, value);
    }

    public string HotkeyPauseText
    {
        get => _hotkeyPauseText;
        private set => Set(ref _hotkeyPauseText, value);
    }

    /// <summary>
    /// Each hotkey from settings is formatted with "+" between its parts. This is called at
    /// construction and after settings are saved.
    /// </summary>
    private void RefreshHotkeyText()
    {
        HotkeyPauseText = Services.HotkeyFormatter.Describe(Settings.PauseResume, "+");
        HotkeyRecordText = Services.HotkeyFormatter.Describe(Settings.StartStop, "+");
        HotkeyScreenshotText = Services.HotkeyFormatter.Describe(Settings.Screenshot, "+");
    }

    /// <summary>
    /// The badge first shows the checking state, then the probe runs on the thread pool. If no
    /// ffmpeg is found, the badge is not ready; otherwise it shows the version and a description of
    /// the first encoder the hardware probe returns. Any exception also leaves the badge not ready.
    /// </summary>
    public async Task RefreshSystemStatusAsync()
    {
        FfmpegBadgeText = "Memeriksa ffmpeg...";
        FfmpegReady = false;

        try
        {
            (string text, bool ready) = await Task.Run(async () =>
            {
                string? path = FFmpegLocator.Find();
                if (path is null)
                {
                    return ("ffmpeg tidak ditemukan", false);
                }

                string? version = FFmpegLocator.ParseVersion(FFmpegLocator.QueryVersion());
                IReadOnlyList<string> encoders = await HardwareEncoderProbe.ProbeAsync();
                string acceleration = HardwareEncoderProbe.Describe(encoders.FirstOrDefault());
                // When the version text cannot be parsed, the badge shows just the program name.
                string shown = version is not null ? "ffmpeg " + version : "ffmpeg";
                return (shown + " · " + acceleration + " siap", true);
            });

            FfmpegBadgeText = text;
            FfmpegReady = ready;
        }
        catch (Exception)
        {
            FfmpegBadgeText = "ffmpeg tidak bisa diperiksa";
            FfmpegReady = false;
        }
    }

    public void OnSettingsSaved()
    {
        // Reset is called before the status refresh below, so that refresh runs its encoder probe
        // after the reset.
        HardwareEncoderProbe.Reset();
        RefreshHotkeyText();
        _ = RefreshSystemStatusAsync();
        _ = RefreshRecentAsync();
        // An empty property name is the INotifyPropertyChanged convention for "every property may
        // have changed", which covers all settings-backed values at once.
        Raise(string.Empty);
        RaisePipLayout();
        // Forcing a restart lets a changed camera choice or changed camera settings take effect.
        SyncWebcamPreview(forceRestart: true);
    }

    // ===== Preview =========================================================

    public BitmapSource? PreviewImage => _previewImage;

    public bool HasPreview => _previewImage is not null;

    public int PreviewWidth => _previewWidth;

    public int PreviewHeight => _previewHeight;

    public string PreviewMessage
    {
        get => _previewMessage;
        private set => Set(ref _previewMessage, value);
    }

    public bool PreviewLoading
    {
        get => _previewLoading;
        private set => Set(ref _previewLoading, value);
    }

    public string PreviewTitle
    {
        get
        {
            // The title is the target label plus its pixel size. For windows, the title is cut to
            // 32 characters, and an empty title falls back to the process name.
            if (!CanStart)
            {
                return "Belum ada target";
            }

            PixelRect bounds = CurrentTargetBounds();
            string size = bounds.IsEmpty ? string.Empty : $" · {bounds.Width} × {bounds.Height} px";
            string label = Mode switch
            {
                CaptureMode.FullScreen => SelectedMonitor?.FriendlyName ?? "Layar",
                CaptureMode.Window => Truncate(SelectedWindow?.Title ?? string.Empty, 32) is { Length: > 0 } t
                    ? t
                    : SelectedWindow?.ProcessName ?? "Window",
                _ => SelectedShape is null ? "Area" : ShapeLabel(SelectedShape.Kind),
            };

            return label + size;
        }
    }

    public string PreviewSubtitle
    {
        get
        {
            if (!CanStart)
            {
                return "Pilih target di panel kanan";
            }

            return IsSessionActive
                ? $"Sedang merekam · {Settings.Output.FrameRate} fps"
                : $"Siap direkam · {Settings.Output.FrameRate} fps";
        }
    }

    /// <summary>
    /// Turning the preview off stops the audio meters and the webcam. Turning it on restarts them
    /// and captures a fresh still immediately.
    /// </summary>
    public bool PreviewActive
    {
        get => _previewActive;
        set
        {
            if (_previewActive == value)
            {
                return;
            }

            _previewActive = value;
            RestartMicMonitor();
            RestartSystemMonitor();
            SyncWebcamPreview();

            if (value)
            {
                SchedulePreview(immediate: true);
            }
        }
    }

    /// <summary>
    /// Schedules a debounced, cancellable still capture. Each call cancels the previous capture,
    /// takes a new version number and snapshots the target on the UI thread, then captures on the
    /// thread pool, waiting 250 ms first unless immediate. A result is published only if it is not
    /// cancelled and is still the latest version. An error shows a message only when no earlier
    /// image is on screen.
    /// </summary>
    private void SchedulePreview(bool immediate = false)
    {
        // No preview is taken before construction finishes, while the preview is off, or while the
        // controller is recording, paused or busy.
        if (!_initialized || !_previewActive || IsSessionActive || IsBusyState)
        {
            return;
        }

        _previewCts?.Cancel();
        if (!CanStart)
        {
            _previewImage = null;
            // The cancelled capture returns without clearing this, so it is cleared here.
            PreviewLoading = false;
            PreviewMessage = "Pilih target untuk melihat pratinjau.";
            Raise(nameof(PreviewImage));
            Raise(nameof(HasPreview));
            return;
        }

        CancellationTokenSource cts = new();
        _previewCts = cts;
        // Incremented atomically, so the version each capture holds is unique even though the
        // counter is later read from pool threads.
        int version = Interlocked.Increment(ref _previewVersion);
        // Options and bounds are read here on the UI thread, so the background task works on a
        // snapshot even if the target changes meanwhile.
        RecordingOptions options = BuildOptions();
        PixelRect bounds = CurrentTargetBounds();

        PreviewLoading = true;
        // An existing image stays visible during a refresh. The loading text appears only when
        // nothing is on screen yet.
        if (!HasPreview)
        {
            PreviewMessage = "Memuat pratinjau...";
        }

        _ = Task.Run(async () =>
        {
            try
            {
                if (!immediate)
                {
                    // Only this delay observes the token. Once the capture has begun it runs to
                    // the end, and the check below drops its result.
                    await Task.Delay(250, cts.Token);
                }

                // The frame is scaled down to the default maximum width, and the result also
                // carries the source width that PreviewScale needs.
                PreviewResult result = PreviewService.Capture(options, maxWidth: PreviewService.DefaultMaxWidth);
                BitmapSource bitmap = WpfImaging.ToBitmapSource(result.Frame);

                if (cts.IsCancellationRequested || version != _previewVersion)
                {
                    return;
                }

                Dispatch(() =>
                {
                    // The bounds are stored with the image, so the cursor ring maps against the
                    // rectangle this image came from.
                    _targetBounds = bounds;
                    _previewImage = bitmap;
                    _previewWidth = result.Frame.Width;
                    _previewHeight = result.Frame.Height;
                    // The source width sets PreviewScale. For example, a 960-pixel preview of a
                    // 1920-pixel source gives 0.5, which then scales margins, borders and the
                    // cursor ring.
                    _previewSourceWidth = Math.Max(1, result.SourceWidth);
                    _lastPreviewAt = DateTime.UtcNow;
                    PreviewLoading = false;
                    Raise(nameof(PreviewImage));
                    Raise(nameof(HasPreview));
                    Raise(nameof(PreviewWidth));
                    Raise(nameof(PreviewHeight));
                    RaisePipLayout();
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                if (cts.IsCancellationRequested || version != _previewVersion)
                {
                    return;
                }

                Dispatch(() =>
                {
                    PreviewLoading = false;
                    // A failed attempt also counts as a refresh, so the auto-refresh waits another
                    // five seconds before trying again.
                    _lastPreviewAt = DateTime.UtcNow;
                    if (!HasPreview)
                    {
                        PreviewMessage = "Pratinjau tidak tersedia: " + FirstLine(error.Message);
                    }
                });
            }
        });
    }

    // ===== Pratinjau webcam PiP ===========================================

    private double PreviewScale => (double)_previewWidth / Math.Max(1, _previewSourceWidth);

    /// <summary>
    /// The webcam box appears only over an existing preview image.
    /// </summary>
    public bool PipVisible => WebcamEnabled && HasPreview;

    /// <summary>
    /// The size ratio is clamped to the range 0.05 to 0.5. Example: a 960-pixel preview with a
    /// ratio of 0.25 gives a 240-pixel box.
    /// </summary>
    public double PipWidth => _previewWidth * Math.Clamp(Settings.Webcam.SizeRatio, 0.05, 0.5);

    public double PipHeight
    {
        get
        {
            if (Settings.Webcam.Shape == PipShape.Circle)
            {
                return PipWidth;
            }

            // Height follows the camera's own aspect ratio. Before the first camera frame it
            // assumes 16:9, so the 240-pixel example gives 135. A circle uses the width for both
            // sides.
            double ratio = _webcamImage is { PixelWidth: > 0 } bitmap
                ? (double)bitmap.PixelHeight / bitmap.PixelWidth
                : 9.0 / 16.0;
            return PipWidth * ratio;
        }
    }

    /// <summary>
    /// Margin, corner radius and border are kept in source pixels, and multiplying by PreviewScale
    /// keeps them in proportion in the smaller preview. A negative margin counts as 0.
    /// </summary>
    public Thickness PipMargin => new(Math.Max(0, Settings.Webcam.Margin) * PreviewScale);

    public HorizontalAlignment PipHorizontalAlignment => Settings.Webcam.Corner switch
    {
        PipCorner.TopLeft or PipCorner.BottomLeft => HorizontalAlignment.Left,
        _ => HorizontalAlignment.Right,
    };

    public VerticalAlignment PipVerticalAlignment => Settings.Webcam.Corner switch
    {
        PipCorner.TopLeft or PipCorner.TopRight => VerticalAlignment.Top,
        _ => VerticalAlignment.Bottom,
    };

    /// <summary>
    /// A circle takes half the width as its radius, which turns the square box round.
    /// </summary>
    public double PipCornerRadius => Settings.Webcam.Shape switch
    {
        PipShape.Rounded => Settings.Webcam.CornerRadius * PreviewScale,
        PipShape.Circle => PipWidth / 2,
        _ => 0,
    };

    public double PipBorderThickness => Math.Max(0, Settings.Webcam.BorderThickness) * PreviewScale;

    /// <summary>
    /// Mirroring is a horizontal flip through a scale of -1.
    /// </summary>
    public double PipScaleX => Settings.Webcam.Mirror ? -1 : 1;

    /// <summary>
    /// Called whenever anything that shapes the box changes, including the preview size and the
    /// camera bitmap. It also refreshes CursorRingSize, which shares PreviewScale.
    /// </summary>
    private void RaisePipLayout()
    {
        Raise(nameof(PipVisible));
        Raise(nameof(PipWidth));
        Raise(nameof(PipHeight));
        Raise(nameof(PipMargin));
        Raise(nameof(PipHorizontalAlignment));
        Raise(nameof(PipVerticalAlignment));
        Raise(nameof(PipCornerRadius));
        Raise(nameof(PipBorderThickness));
        Raise(nameof(PipScaleX));
        Raise(nameof(CursorRingSize));
    }

    // ===== Cincin kursor di pratinjau =====================================

    public bool CursorRingVisible => _cursorVisible && Settings.Cursor.Highlight && HasPreview;

    /// <summary>
    /// Ring diameter in preview pixels, never below 14. Example: a radius of 20 at scale 0.5 gives
    /// 20.
    /// </summary>
    public double CursorRingSize => Math.Max(14, Settings.Cursor.HighlightRadius * 2 * PreviewScale);

    public double CursorRingLeft => _cursorLeft - CursorRingSize / 2;

    public double CursorRingTop => _cursorTop - CursorRingSize / 2;

    /// <summary>
    /// Polled by the fast timer. The screen cursor is converted to preview coordinates relative to
    /// the captured bounds. Example: with the cursor at (1100, 300), bounds starting at (100, 200)
    /// and scale 0.5, the result is (500, 50). Outside the target, or without a preview, the ring
    /// hides.
    /// </summary>
    private void UpdateCursorIndicator()
    {
        bool visible = false;
        POINT point;
        if (HasPreview && !_targetBounds.IsEmpty && NativeMethods.GetCursorPos(out point))
        {
            if (_targetBounds.Contains(new PixelPoint(point.X, point.Y)))
            {
                visible = true;
                _cursorLeft = (point.X - _targetBounds.Left) * PreviewScale;
                _cursorTop = (point.Y - _targetBounds.Top) * PreviewScale;
            }
        }

        bool changed = visible != _cursorVisible;
        _cursorVisible = visible;
        // Visibility is announced only when it changes, but the position is announced on every
        // tick while the ring is visible.
        if (changed)
        {
            Raise(nameof(CursorRingVisible));
        }

        if (visible)
        {
            Raise(nameof(CursorRingLeft));
            Raise(nameof(CursorRingTop));
        }
    }

    public bool HasRecent => RecentFileItems.Count > 0;

    public string RecentCountText => RecentFileItems.Count == 0
        ? "Belum ada"
        : $"{RecentFileItems.Count} file terbaru";

    public async Task RefreshRecentAsync()
    {
        // A blank directory setting means the default output directory, the same rule
        // OpenOutputFolder uses.
        string directory = string.IsNullOrWhiteSpace(Settings.Output.Directory)
            ? AppPaths.DefaultOutputDirectory
            : Settings.Output.Directory;

        IReadOnlyList<RecentFileEntry> entries;
        try
        {
            // The scan runs on the thread pool with ReadImageSize as the callback for image
            // dimensions. If it throws, the existing list stays as it is.
            entries = await Task.Run(() => RecentFiles.Scan(directory, RecentCount, ReadImageSize));
        }
        catch (Exception)
        {
            return;
        }

        // The collection is rebuilt on the UI thread, where WPF-bound ObservableCollections are
        // changed.
        Dispatch(() =>
        {
            RecentFileItems.Clear();
            foreach (RecentFileEntry entry in entries)
            {
                RecentFileItems.Add(new RecentFileItem
                {
                    Path = entry.Path,
                    Name = entry.Name,
                    Detail = entry.Detail,
                    IsVideo = entry.Kind == RecentFileKind.Video,
                });
            }

            Raise(nameof(HasRecent));
            Raise(nameof(RecentCountText));
        });
    }

    /// <summary>
    /// Opens the file and reads its pixel size. DelayCreation postpones creating the frame's
    /// content until it is needed, and the using declaration closes the stream when the method
    /// returns.
    /// </summary>
    private static (int Width, int Height) ReadImageSize(string path)
    {
        using FileStream stream = File.OpenRead(path);
        BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private void OpenWithShell(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // UseShellExecute opens the file with the program associated with its type. Blank
            // paths and files that do not exist are ignored.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception error)
        {
            Warnings.Add("File tidak bisa dibuka: " + error.Message);
        }
    }

    private void RevealInExplorer(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // The /select switch opens the containing folder with the file highlighted, and the
            // quotes keep paths with spaces intact. Unlike OpenWithShell, this method does not
            // check that the file exists.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception error)
        {
            Warnings.Add("Folder tidak bisa dibuka: " + error.Message);
        }
    }

    public bool HasNotes => Warnings.Count > 0;

    public string NoteSummary
    {
        get
        {
            if (Warnings.Count == 0)
            {
                return string.Empty;
            }

            // Shows the count followed by the first line of the first warning, cut to at most 110
            // characters including the ellipsis.
            string first = Truncate(FirstLine(Warnings[0]), 110);
            return $"{Warnings.Count} catatan: {first}";
        }
    }

    public string NoteDetail => string.Join(Environment.NewLine + Environment.NewLine, Warnings);

    /// <summary>
    /// Any change to Warnings refreshes the summary texts and the enabled state of the detail and
    /// clear commands.
    /// </summary>
    private void OnWarningsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Raise(nameof(HasNotes));
        Raise(nameof(NoteSummary));
        Raise(nameof(NoteDetail));
        ShowNoteDetailCommand.RaiseCanExecuteChanged();
        ClearNotesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns the text up to the first carriage return or line feed, trimmed. When neither
    /// character appears, it returns the whole trimmed text.
    /// </summary>
    private static string FirstLine(string text)
    {
        int index = text.IndexOfAny(new[] { '\r', '\n' });
        return (index >= 0 ? text[..index] : text).Trim();
    }

    /// <summary>
    /// Keeps max - 1 characters, trims trailing spaces and appends an ellipsis, so the result never
    /// exceeds max. For max 32, a 40-character title becomes at most 32 characters.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";

    // ===== Status & statistik =============================================

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public string ElapsedText
    {
        get => _elapsedText;
        private set => Set(ref _elapsedText, value);
    }

    public string StatsText
    {
        get => _statsText;
        private set => Set(ref _statsText, value);
    }

    /// <summary>Statistik rekaman untuk toolbar.</summary>
    public string ToolbarStats
    {
        get => _toolbarStats;
        private set => Set(ref _toolbarStats, value);
    }

    /// <summary>Teks overlay saat ffmpeg menyelesaikan/mengonversi video.</summary>
    public string ProcessingText
    {
        get => _processingText;
        private set => Set(ref _processingText, value);
    }

    public double ProcessingFraction
    {
        get => _processingFraction;
        private set => Set(ref _processingFraction, value);
    }

    public bool ProcessingIndeterminate
    {
        get => _processingIndeterminate;
        private set => Set(ref _processingIndeterminate, value);
    }

    public string PostProgressText
    {
        get => _postProgressText;
        private set => Set(ref _postProgressText, value);
    }

    public string LastOutputPath
    {
        get => _lastOutputPath;
        private set => Set(ref _lastOutputPath, value);
    }

    /// <summary>
    /// These read the controller's state directly, and OnControllerStateChanged announces them.
    /// </summary>
    public bool IsRecording => _controller.State == RecorderState.Recording;

    public bool IsPaused => _controller.State == RecorderState.Paused;

    public bool IsSessionActive => IsRecording || IsPaused;

    /// <summary>
    /// Controller phases around a recording during which neither the preview nor the webcam runs.
    /// </summary>
    private bool IsBusyState => _controller.State is RecorderState.Preparing or RecorderState.Finalizing or RecorderState.PostProcessing;

    /// <summary>
    /// Set only by TakeScreenshotAsync and, unlike IsBusyState, local to this view model. Each
    /// change re-evaluates command availability.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                RefreshCommands();
            }
        }
    }

    public string ToolbarRecordText => IsSessionActive ? "Stop" : "Record";

    public string ToolbarRecordIcon => IsSessionActive ? "\uE71A" : "\uE768";

    /// <summary>
    /// Receives the saved path and the duration after a successful recording.
    /// </summary>
    public Action<string, TimeSpan>? RecordingFinishedPrompt { get; set; }

    /// <summary>
    /// Lets other views refresh the recent list after they write a file.
    /// </summary>
    public void NotifyFileSaved() => _ = RefreshRecentAsync();

    public string RecordButtonText => IsSessionActive ? "Stop" : "Rekam";

    public string PauseButtonText => IsPaused ? "Lanjut" : "Jeda";

    /// <summary>
    /// A short key for styling the status. The fallback tells ready from idle by whether a target
    /// is selected.
    /// </summary>
    public string StatusKind => _controller.State switch
    {
        RecorderState.Recording => "recording",
        RecorderState.Paused => "paused",
        RecorderState.Preparing or RecorderState.Finalizing or RecorderState.PostProcessing => "busy",
        RecorderState.Failed => "error",
        _ => CanStart ? "ready" : "idle",
    };

    /// <summary>
    /// The idle text adds the no-lag note only after a successful recording whose last statistics
    /// tick reported zero lagged frames.
    /// </summary>
    public string StatusDetail => _controller.State switch
    {
        RecorderState.Recording or RecorderState.Paused => StatsText,
        RecorderState.PostProcessing => PostProgressText,
        RecorderState.Failed => "Lihat catatan untuk detailnya",
        _ => CanStart
            ? (_hadRecording && _lastLagged == 0 ? "Target siap · tidak ada frame tertinggal" : "Target siap")
            : "Pilih target dulu",
    };

    // ===== Perangkat =======================================================

    private void LoadDevices()
    {
        Monitors.Clear();
        foreach (MonitorInfo monitor in MonitorEnumerator.Enumerate())
        {
            Monitors.Add(monitor);
        }

        // Selects the first monitor. The setter's preview request is ignored here because
        // _initialized is still false.
        SelectedMonitor = Monitors.FirstOrDefault();
        RefreshWindows();

        MicDevices.Clear();
        foreach (AudioDeviceInfo device in AudioDeviceEnumerator.Capture())
        {
            MicDevices.Add(device);
        }

        // The saved device is matched by ID. If it is no longer present, the first listed device
        // is used, or null when the list is empty.
        MicDevice = MicDevices.FirstOrDefault(d => d.Id == Settings.Audio.MicDeviceId) ?? MicDevices.FirstOrDefault();

        SystemDevices.Clear();
        foreach (AudioDeviceInfo device in AudioDeviceEnumerator.Render())
        {
            SystemDevices.Add(device);
        }

        SystemDevice = SystemDevices.FirstOrDefault(d => d.Id == Settings.Audio.SystemDeviceId) ?? SystemDevices.FirstOrDefault();

        // Webcam enumeration is asynchronous and not awaited, so the camera list may fill after
        // construction has finished.
        _ = LoadWebcamsAsync();
    }

    private async Task LoadWebcamsAsync()
    {
        IReadOnlyList<WebcamDeviceInfo> cameras = await WebcamSource.EnumerateAsync();
        WebcamDevices.Clear();
        foreach (WebcamDeviceInfo camera in cameras)
        {
            WebcamDevices.Add(camera);
        }

        WebcamDevice = WebcamDevices.FirstOrDefault(d => d.Id == Settings.Webcam.DeviceId) ?? WebcamDevices.FirstOrDefault();
        // If enumeration finishes after construction, the preview is synchronised here. Before
        // that point, the constructor's own SyncWebcamPreview call covers it.
        if (_initialized)
        {
            SyncWebcamPreview();
        }
    }

    private void RefreshWindows()
    {
        // The previous selection is kept across the refresh by window handle, falling back to the
        // first window.
        nint? previous = SelectedWindow?.Handle;
        Windows.Clear();
        foreach (WindowInfo window in WindowEnumerator.Enumerate())
        {
            Windows.Add(window);
        }

        SelectedWindow = Windows.FirstOrDefault(w => w.Handle == previous) ?? Windows.FirstOrDefault();
    }

    // ===== Tindakan ========================================================

    private async Task QuickSelectAsync(string? key)
    {
        // FullScreen only switches the mode. Window runs the picker once in window mode. The three
        // shape names update the stored shape before picking. Any other key, including null, does
        // nothing.
        switch (key)
        {
            case "FullScreen":
                Mode = CaptureMode.FullScreen;
                break;

            case "Window":
                // Passing the mode as an override leaves RegionShape unchanged.
                await PickRegionAsync(SelectorMode.Window);
                break;

            case nameof(SelectorMode.Rectangle):
            case nameof(SelectorMode.Ellipse):
            case nameof(SelectorMode.Freeform):
                RegionShape = Enum.Parse<SelectorMode>(key);
                await PickRegionAsync();
                break;
        }
    }

    /// <summary>Mulai memilih area persegi tanpa banyak klik.</summary>
    public void BeginRectangleSelect()
    {
        if (IsSessionActive || IsBusy)
        {
            return;
        }

        RegionShape = SelectorMode.Rectangle;
        _ = PickRegionAsync();
    }

    /// <param name="overrideMode">Kalau diisi, pilih mode ini sekali jalan tanpa mengubah
    /// preferensi bentuk yang tersimpan.</param>
    private async Task PickRegionAsync(SelectorMode? overrideMode = null)
    {
        if (RegionPicker is null)
        {
            return;
        }

        // The result is checked in order: shape, then window, then monitor. A null result leaves
        // everything unchanged.
        SelectionResult? result = await RegionPicker(overrideMode ?? RegionShape, Settings.DefaultCornerRadius);
        if (result is null)
        {
            return;
        }

        if (result.Shape is not null)
        {
            // The shape is set before the mode, so when Mode switches to Region the
            // target-dependent refresh already sees the new shape.
            SelectedShape = result.Shape;
            Mode = CaptureMode.Region;
            RegionPicked?.Invoke();
        }
        else if (result.Window is not null)
        {
            // A picked window missing from the list is inserted at the top, so the lookup below
            // finds it.
            if (!Windows.Any(w => w.Handle == result.Window.Handle))
            {
                Windows.Insert(0, result.Window);
            }

            SelectedWindow = Windows.First(w => w.Handle == result.Window.Handle);
            Mode = CaptureMode.Window;
        }
        else if (result.Monitor is not null)
        {
            // The listed instance with the same handle is preferred, so the selection matches an
            // item in Monitors.
            SelectedMonitor = Monitors.FirstOrDefault(m => m.Handle == result.Monitor.Handle) ?? result.Monitor;
            Mode = CaptureMode.FullScreen;
        }
    }

    /// <summary>
    /// Builds a snapshot of the current target and settings for the controller or a capture. In
    /// region mode, the monitor comes from the shape's even-sized bounds rather than
    /// SelectedMonitor. The overlay provider is queried only for regions.
    /// </summary>
    public RecordingOptions BuildOptions()
    {
        CaptureTargetKind kind = Mode switch
        {
            CaptureMode.Window => CaptureTargetKind.Window,
            CaptureMode.Region => CaptureTargetKind.Region,
            _ => CaptureTargetKind.Monitor,
        };

        MonitorInfo? monitor = SelectedMonitor;
        if (kind == CaptureTargetKind.Region && SelectedShape is not null)
        {
            monitor = MonitorEnumerator.BestMatchFor(SelectedShape.Bounds.ToEvenDimensions());
        }

        return new RecordingOptions
        {
            TargetKind = kind,
            Monitor = monitor,
            Window = SelectedWindow,
            Shape = SelectedShape,
            Audio = Settings.Audio,
            Webcam = Settings.Webcam,
            Cursor = Settings.Cursor,
            Output = Settings.Output,
            HideCaptureBorder = Settings.HideCaptureBorder,
            Overlay = kind == CaptureTargetKind.Region ? OverlayProvider?.Invoke() : null,
            Watermark = Branding.Watermark,
        };
    }

    private async Task ToggleRecordingAsync()
    {
        if (IsRecording || IsPaused)
        {
            // Stopping runs on the thread pool, leaving the UI thread free. The resulting state
            // changes come back through Dispatch.
            await Task.Run(() => _controller.StopAsync());
            return;
        }

        if (!CanStart)
        {
            StatusText = "Pilih dulu target yang mau direkam.";
            return;
        }

        // Old notes are cleared and settings saved at each start, so a failed start shows only its
        // own messages.
        Warnings.Clear();

        SettingsStore.Save(Settings);
        // The pending preview is cancelled and the webcam preview stopped before the window hides,
        // the countdown runs and the controller starts.
        _previewCts?.Cancel();
        await _webcamPreview.StopAsync();
        await Task.Delay(150);

        if (HideWindow is not null)
        {
            await HideWindow();
        }

        if (Settings.ShowCountdown && ShowCountdown is not null)
        {
            await ShowCountdown(Settings.CountdownSeconds);
        }

        // The frame's outline lies partly inside the area, so it is hidden before the first frame
        // when the user keeps it out of the result; Idle or Failed shows it again.
        if (HideAreaFrame is not null)
        {
            await HideAreaFrame();
        }

        try
        {
            // After a successful start, the window and frame stay hidden here. A failed start
            // restores the window, the frame, the webcam preview and the still preview.
            await _controller.StartAsync(BuildOptions());
        }
        catch (Exception error)
        {
            StatusText = "Gagal memulai";
            Warnings.Add(error.Message);
            ShowWindow?.Invoke();
            ShowAreaFrame?.Invoke();
            SyncWebcamPreview();
            SchedulePreview(immediate: true);
        }
    }

    /// <summary>
    /// Does nothing unless the controller is recording or paused.
    /// </summary>
    private void TogglePause()
    {
        if (IsRecording)
        {
            _controller.Pause();
        }
        else if (IsPaused)
        {
            _controller.Resume();
        }
    }

    /// <summary>
    /// IsBusy is set first, which disables the command until the finally block. Outside a session,
    /// the app window and the area frame are hidden, and each is shown again only if its hide call
    /// reported success. The file is written on the thread pool under a new session name, then
    /// copied to the clipboard and opened in the annotation editor.
    /// </summary>
    private async Task TakeScreenshotAsync()
    {
        if (!CanStart)
        {
            StatusText = "Pilih dulu target yang mau ditangkap.";
            return;
        }

        IsBusy = true;
        bool hidWindow = false;
        bool hidFrame = false;
        // During a recording, the current status text is kept instead of being replaced.
        StatusText = IsSessionActive ? StatusText : "Mengambil gambar...";
        ScreenshotStarting?.Invoke();

        try
        {
            RecordingOptions options = BuildOptions();

            // Screenshot menyembunyikan aplikasi untuk sementara.
            if (!IsSessionActive && HideWindow is not null)
            {
                hidWindow = await HideWindow();
            }

            if (!IsSessionActive && HideAreaFrame is not null)
            {
                hidFrame = await HideAreaFrame();
            }

            string path = await Task.Run(() =>
            {
                RecordingSession session = RecordingSession.Create(options.Output);
                string file = Path.Combine(
                    session.Directory,
                    session.BaseName + ImageEncoder.Extension(options.Output.ScreenshotFormat));
                return ScreenshotService.CaptureToFile(options, file);
            });

            // The window and frame are restored right after the file is written, before the
            // clipboard and editor steps.
            if (hidWindow) ShowWindow?.Invoke();
            if (hidFrame) ShowAreaFrame?.Invoke();

            LastOutputPath = path;
            // Screenshot harus bisa ditempel tanpa harus dibuka dulu: salin ke clipboard.
            bool copied = CopyImageToClipboard(path);
            StatusText = copied ? "Gambar tersimpan dan disalin ke clipboard" : "Gambar tersimpan";
            _ = RefreshRecentAsync();

            OpenAnnotationEditor?.Invoke(path);
        }
        catch (Exception error)
        {
            // They are also restored on failure, but only the ones that were actually hidden.
            if (hidWindow) ShowWindow?.Invoke();
            if (hidFrame) ShowAreaFrame?.Invoke();
            StatusText = "Gagal mengambil gambar";
            Warnings.Add(error.Message);
        }
        finally
        {
            // This block always runs, so the command is re-enabled and ScreenshotFinished fires
            // even after a failure.
            IsBusy = false;
            Raise(nameof(StatusDetail));
            ScreenshotFinished?.Invoke();
        }
    }

    /// <summary>
    /// Salin gambar hasil jepretan ke clipboard, sehingga screenshot bisa langsung ditempel di aplikasi lain.
    /// </summary>
    private static bool CopyImageToClipboard(string path)
    {
        try
        {
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the bitmap immutable and usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();

            // Clipboard bisa sedang dipakai aplikasi lain; coba beberapa kali.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Up to five attempts, 60 ms apart, block the calling thread for about 300 ms
                    // at most. Only a COMException leads to a retry; any other exception ends in
                    // the outer catch.
                    Clipboard.SetImage(bitmap);
                    return true;
                }
                catch (COMException)
                {
                    Thread.Sleep(60);
                }
            }
        }
        catch (Exception)
        {
            // Clipboard hanya bantuan; gagal diam agar tidak mengganggu alur utama.
        }

        // Reached when every attempt failed or when loading the image threw.
        return false;
    }

    private void GrabFrame()
    {
        // A null result means the controller had no frame to save. Otherwise the saved path
        // becomes the last output and the recent list is refreshed.
        string? path = _controller.GrabCurrentFrame();
        if (path is null)
        {
            StatusText = "Belum ada frame untuk diambil.";
            return;
        }

        LastOutputPath = path;
        StatusText = "Frame tersimpan";
        _ = RefreshRecentAsync();
    }

    private void OpenOutputFolder()
    {
        string directory = string.IsNullOrWhiteSpace(Settings.Output.Directory)
            ? AppPaths.DefaultOutputDirectory
            : Settings.Output.Directory;

        try
        {
            // The folder is created first, so the shell can open it even before anything has been
            // saved there.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
        }
        catch (Exception error)
        {
            Warnings.Add("Folder tidak bisa dibuka: " + error.Message);
        }
    }

    // ===== Event dari RecordingController ==================================

    private void OnControllerStateChanged(object? sender, RecordingStateEventArgs e)
    {
        // Runs on the UI thread. Each state sets the status text, and Failed adds its message
        // once. Finalizing and PostProcessing reset the processing overlay to an indeterminate bar
        // at 0, which OnPostProgress fills in later.
        Dispatch(() =>
        {
            StatusText = e.State switch
            {
                RecorderState.Preparing => "Menyiapkan...",
                RecorderState.Recording => "Merekam",
                RecorderState.Paused => "Dijeda",
                RecorderState.Finalizing => "Menyelesaikan file...",
                RecorderState.PostProcessing => "Memproses WebM transparan...",
                RecorderState.Failed => "Gagal merekam",
                _ => "Siap",
            };

            if (e.State == RecorderState.Failed)
            {
                AddWarningOnce(e.Message);
            }

            if (e.State == RecorderState.Finalizing)
            {
                ProcessingText = "Menyelesaikan file video...";
                ProcessingIndeterminate = true;
                ProcessingFraction = 0;
            }
            else if (e.State == RecorderState.PostProcessing)
            {
                ProcessingText = "Memproses video...";
                ProcessingIndeterminate = true;
                ProcessingFraction = 0;
            }

            if (e.State == RecorderState.Recording)
            {
                // The stats timer starts on Recording and keeps running while paused. It stops
                // only on Idle or Failed.
                _ticker.Start();
            }

            if (e.State is RecorderState.Idle or RecorderState.Failed)
            {
                _ticker.Stop();
                PostProgressText = string.Empty;
            }

            Raise(nameof(IsRecording));
            Raise(nameof(IsPaused));
            Raise(nameof(IsSessionActive));
            Raise(nameof(RecordButtonText));
            Raise(nameof(ToolbarRecordText));
            Raise(nameof(ToolbarRecordIcon));
            Raise(nameof(PauseButtonText));
            Raise(nameof(StatusKind));
            Raise(nameof(StatusDetail));
            Raise(nameof(PreviewSubtitle));
            // Commands are re-evaluated after the notices, so their predicates read the new state.
            RefreshCommands();

            // At Idle or Failed, the preview and the webcam, both suspended during the session,
            // resume. Their guards on IsSessionActive and IsBusyState now pass.
            if (e.State is RecorderState.Idle or RecorderState.Failed)
            {
                SyncWebcamPreview();
                SchedulePreview(immediate: true);
            }
        });
    }

    private void OnControllerFinished(object? sender, RecordingFinishedEventArgs e)
    {
        Dispatch(() =>
        {
            foreach (string warning in e.Warnings)
            {
                AddWarningOnce(warning);
            }

            if (e.Success)
            {
                _hadRecording = true;
                // The last output path prefers the WebM file, while the finish prompt below
                // prefers the MP4.
                LastOutputPath = e.WebMPath ?? e.Mp4Path ?? string.Empty;
                StatusText = e.WebMPath is not null
                    ? "Selesai · MP4 + WebM transparan (" + Format(e.Duration) + ")"
                    : "Selesai · " + Format(e.Duration);
                _ = RefreshRecentAsync();

                string? saved = e.Mp4Path ?? e.WebMPath;
                if (saved is not null)
                {
                    RecordingFinishedPrompt?.Invoke(saved, e.Duration);
                }
            }
            else
            {
                StatusText = "Gagal merekam";
                AddWarningOnce(e.Error);
            }

            // The elapsed text shows the final duration, and the live statistics are cleared for
            // both the panel and the toolbar.
            ElapsedText = Format(e.Duration);
            StatsText = string.Empty;
            ToolbarStats = string.Empty;
            Raise(nameof(StatusKind));
            Raise(nameof(StatusDetail));
        });
    }

    /// <summary>
    /// Blank messages are dropped, and a message already in the list is not added again; the check
    /// uses ordinal string equality.
    /// </summary>
    private void AddWarningOnce(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (!Warnings.Contains(message))
        {
            Warnings.Add(message);
        }
    }

    private void OnPostProgress(object? sender, PostProgressEventArgs e)
    {
        Dispatch(() =>
        {
            // Example: stage S with fraction 0.423 reads "S: 42%". Without a fraction, only the
            // stage name is shown and the bar is indeterminate.
            PostProgressText = e.Fraction is { } fraction
                ? $"{e.Stage}: {fraction * 100:0}%"
                : e.Stage;

            ProcessingText = e.Fraction is { } progress
                ? $"{e.Stage}: {progress * 100:0}%"
                : e.Stage;
            ProcessingIndeterminate = e.Fraction is null;
            // A missing fraction leaves the bar value where it was.
            if (e.Fraction is { } value)
            {
                ProcessingFraction = value;
            }

            Raise(nameof(StatusDetail));
        });
    }

    // ===== Timer ===========================================================

    private void UpdateLiveStats()
    {
        // When the controller has no statistics, the texts stay as they are.
        RecordingStats? stats = _controller.Stats;
        if (stats is null)
        {
            return;
        }

        ElapsedText = Format(stats.Elapsed);
        _lastLagged = stats.LaggedFrames;
        string lag = stats.LaggedFrames > 0 ? $" · {stats.LaggedFrames} frame tertinggal" : string.Empty;
        StatsText = $"{stats.Width}x{stats.Height} · {stats.Encoder} · {stats.FramesEmitted} frame{lag}";
        // Counts are grouped with the id-ID culture's thousands separator whatever the system
        // culture is, so 12345 becomes "12.345".
        ToolbarStats = string.Create(
            System.Globalization.CultureInfo.GetCultureInfo("id-ID"),
            $"{stats.FramesEmitted:N0} frame · {stats.LaggedFrames:N0} tertinggal");
        Raise(nameof(StatusDetail));
    }

    /// <summary>
    /// Runs every 100 ms while the preview is active. It samples each enabled meter's peak through
    /// Smooth and moves the cursor ring. When the capture border can be hidden and that setting is
    /// on, it also refreshes the still every five seconds outside sessions and busy phases.
    /// </summary>
    private void OnFastTick()
    {
        if (!_previewActive)
        {
            return;
        }

        if (UseMic)
        {
            _micDb = Smooth(_micDb, _micMonitor.TakePeak());
            Raise(nameof(MicLevel));
            Raise(nameof(MicDbText));
        }

        if (UseSystemAudio)
        {
            _systemDb = Smooth(_systemDb, _systemMonitor.TakePeak());
            Raise(nameof(SystemLevel));
            Raise(nameof(SystemDbText));
        }

        UpdateCursorIndicator();

        if (!IsSessionActive && !IsBusyState && !IsBusy && !_previewLoading
            && _canHideBorder && Settings.HideCaptureBorder && CanStart
            && (DateTime.UtcNow - _lastPreviewAt) > PreviewAutoRefresh)
        {
            SchedulePreview(immediate: true);
        }
    }

    /// <summary>
    /// Hours, minutes and seconds, each with two digits.
    /// </summary>
    private static string Format(TimeSpan value) => value.ToString(@"hh\:mm\:ss");

    // ===== Helper ==========================================================

    private void RefreshCommands()
    {
        // Re-evaluates every state-dependent command predicate. CanStart is announced as well, so
        // bindings on it update at the same time.
        PickRegionCommand.RaiseCanExecuteChanged();
        RefreshWindowsCommand.RaiseCanExecuteChanged();
        ToggleRecordingCommand.RaiseCanExecuteChanged();
        TogglePauseCommand.RaiseCanExecuteChanged();
        ScreenshotCommand.RaiseCanExecuteChanged();
        GrabFrameCommand.RaiseCanExecuteChanged();
        RefreshPreviewCommand.RaiseCanExecuteChanged();
        Raise(nameof(CanStart));
    }

    /// <summary>
    /// The common tail of every target change. It announces the target-derived texts, re-evaluates
    /// the commands and schedules a debounced preview, so rapid changes collapse into a single
    /// capture.
    /// </summary>
    private void RaiseTargetDependent()
    {
        Raise(nameof(TargetSummary));
        Raise(nameof(CanStart));
        Raise(nameof(TransparencyHint));
        Raise(nameof(PreviewTitle));
        Raise(nameof(PreviewSubtitle));
        Raise(nameof(StatusKind));
        Raise(nameof(StatusDetail));
        RefreshCommands();
        SchedulePreview();
    }

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// the UI thread. Otherwise Invoke blocks the calling thread until the UI thread has run the
    /// action.
    /// </summary>
    private static void Dispatch(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// The timers stop first, so no tick reads the meters after they are disposed. Then the pending
    /// capture is cancelled, the devices are disposed and the settings are saved, and the
    /// controller is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _ticker.Stop();
        _fastTimer.Stop();
        _previewCts?.Cancel();
        _micMonitor.Dispose();
        _systemMonitor.Dispose();
        _webcamPreview.Dispose();
        SettingsStore.Save(Settings);
        await _controller.DisposeAsync();
    }
}
