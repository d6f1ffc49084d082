/*
 * Runs one screen recording from start to finished files. StartAsync builds a D3D device, a WGC
 * capture, an optional shape mask, a compositor, named pipes and an ffmpeg process. It then starts
 * a frame pacer that pulls the latest captured frame, composes overlays onto it and writes the raw
 * bytes to ffmpeg's video pipe, with optional WASAPI audio and webcam sources feeding in beside
 * it. StopAsync stops the producers before closing ffmpeg, disposes the capture with a 5 s limit,
 * post-processes into MP4 and/or transparent WebM, writes metadata and raises Finished. All
 * component fields are shared by these paths and are released together by CleanupAsync, which runs
 * after a failed start, a failed or successful stop, and on dispose.
 */
using ScreenCraft.Core.Capture;
using ScreenCraft.Core.Composition;
using ScreenCraft.Core.Encoding;
using ScreenCraft.Core.Audio;
using ScreenCraft.Core.Imaging;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Shapes;
using ScreenCraft.Core.Storage;
using ScreenCraft.Core.Webcam;

namespace ScreenCraft.Core;

/// <summary>Pengendali rekaman ScreenCraft: siklus hidup <c>Idle → Preparing → Recording ⇄ Paused → Finalizing → Idle</c>.</summary>
public sealed class RecordingController : IAsyncDisposable
{
    /// <summary>
    /// Set at start and not cleared by CleanupAsync, so GrabCurrentFrame also checks _capture to
    /// know whether a recording is live.
    /// </summary>
    private RecordingOptions? _options;
    private RecordingSession? _session;
    private D3DDevice? _d3d;
    private WgcCaptureSession? _capture;
    private FrameCompositor? _compositor;
    private FramePacer? _pacer;
    private FFmpegRecorder? _recorder;
    private WasapiAudioSource? _mic;
    private WasapiAudioSource? _systemAudio;
    private WebcamSource? _webcam;
    private MaskRle? _mask;
    /// <summary>
    /// True when the live ffmpeg writes the lossless intermediate file instead of an MP4. It
    /// decides the live output path, the mask mode and which post-processing route runs.
    /// </summary>
    private bool _losslessIntermediate;
    /// <summary>
    /// True when there is no lossless intermediate and the user did not ask for MP4. The live
    /// encode then goes to a temporary MP4 that serves only as the WebM source. It is deleted if
    /// the WebM is made, and moved to the final MP4 if the WebM is not.
    /// </summary>
    private bool _liveMp4IsTemporary;
    /// <summary>
    /// The file the live ffmpeg actually writes. It is the source for the alpha WebM on the
    /// non-lossless route.
    /// </summary>
    private string? _liveOutputPath;
    /// <summary>
    /// Set by OnTargetLost and written to the metadata as targetClosed.
    /// </summary>
    private bool _targetLost;
    private bool _disposed;
    /// <summary>
    /// Non-fatal problems gathered during start, stop and post-processing. It is cleared at each
    /// start and copied into the Finished args and the metadata.
    /// </summary>
    private readonly List<string> _warnings = [];
    /// <summary>
    /// Guards only the check-and-set of Finalizing in StopAsync.
    /// </summary>
    private readonly object _stopGate = new();
    /// <summary>
    /// Stays libx264 until StartAsync resolves the codec through the probe. It is reported in Stats
    /// and in the metadata.
    /// </summary>
    private string _encoder = "libx264";
    /// <summary>
    /// The pacer's elapsed time, taken at stop before the pacer halts. It is used as the length for
    /// post-processing and in Finished.
    /// </summary>
    private TimeSpan _finalDuration;

    /// <summary>
    /// Changed only through SetState, except for the silent Finalizing assignment inside
    /// StopAsync's lock.
    /// </summary>
    public RecorderState State { get; private set; } = RecorderState.Idle;

    public event EventHandler<RecordingStateEventArgs>? StateChanged;
    public event EventHandler<RecordingFinishedEventArgs>? Finished;
    public event EventHandler<PostProgressEventArgs>? PostProgress;

    /// <summary>
    /// Potret keadaan rekaman yang sedang berjalan untuk HUD/indikator; <c>null</c> bila tidak merekam.
    /// </summary>
    public RecordingStats? Stats
    {
        get
        {
            // Becomes null once cleanup clears the pacer or the capture. StopAsync clears _capture
            // early, so Stats is already null during finalizing.
            if (_pacer is null || _capture is null)
            {
                return null;
            }
            return new RecordingStats(
                _pacer.Elapsed,
                _pacer.FramesEmitted,
                _pacer.DuplicatedFrames,
                _pacer.LaggedFrames,
                _capture.OutputWidth,
                _capture.OutputHeight,
                _encoder);
        }
    }

    /// <summary>Tahapan rekaman.</summary>
    public async Task StartAsync(RecordingOptions options, CancellationToken token = default)
    {
        // Failed is accepted so that a new recording can follow a failed one. Preparing,
        // Recording, Paused, Finalizing and PostProcessing all throw.
        if (State is not (RecorderState.Idle or RecorderState.Failed))
        {
            throw new InvalidOperationException("Rekaman lain masih berjalan.");
        }

        // Validation runs before any field or state changes, so invalid options leave the
        // controller exactly as it was.
        options.Validate();
        _warnings.Clear();
        _options = options;
        _targetLost = false;
        SetState(RecorderState.Preparing);

        try
        {
            // This call and everything after it sit inside the try, so any exception here ends in
            // cleanup and the Failed state.
            string ffmpeg = FFmpegLocator.Require();

            // The probe runs only when it has not run yet; later starts reuse its result.
            if (!HardwareEncoderProbe.IsProbed)
            {
                await HardwareEncoderProbe.ProbeAsync(token);
            }
            _encoder = HardwareEncoderProbe.Resolve(options.Output.Codec);

            // The session must exist before BuildMask, which saves the mask image into the
            // session's MaskPath only when _session is set.
            _session = RecordingSession.Create(options.Output);
            _d3d = new D3DDevice();

            _capture = WgcCaptureSession.Create(_d3d, options);
            // This handler is removed again in CleanupAsync.
            _capture.TargetLost += OnTargetLost;
            BuildMask(options);

            // Decided before the compositor is built, because the mask mode passed to it follows
            // the same rule.
            _losslessIntermediate = DecideLosslessIntermediate(options);
            _compositor = new FrameCompositor(options, _mask, ResolveMaskMode(options), BuildOriginProvider(options));

            // The pipe names must exist before the ffmpeg arguments are built, because the
            // arguments refer to them.
            PipeSet pipes = BuildPipeSet(options.Audio);
            // Example: a circular region with lossless alpha and WebM writes IntermediatePath. The
            // same region with lossy alpha, WebM and WriteMp4 false writes TemporaryMp4Path. Any
            // other case writes Mp4Path directly.
            _liveMp4IsTemporary = !_losslessIntermediate && !options.Output.WriteMp4;
            string livePath = _losslessIntermediate
                ? _session.IntermediatePath
                : (_liveMp4IsTemporary ? _session.TemporaryMp4Path : _session.Mp4Path);
            _liveOutputPath = livePath;

            string args = FFmpegArgumentBuilder.BuildLive(options, _capture.OutputWidth, _capture.OutputHeight,
                pipes, _encoder, livePath, _losslessIntermediate);
            _recorder = new FFmpegRecorder(ffmpeg, args, pipes);
            // ffmpeg is started before the pacer so that the video pipe exists when WriteFrame
            // first writes to it.
            await _recorder.StartAsync(token);

            // On each tick the pacer fills its buffer through TryCopyLatest and then hands it to
            // WriteFrame.
            _pacer = new FramePacer(options.Output.FrameRate, _capture.OutputWidth, _capture.OutputHeight,
                frame => _capture.TryCopyLatest(frame), WriteFrame);
            _pacer.Start();

            // Audio starts after the pacer because the audio sources timestamp their samples with
            // the pacer's elapsed time.
            await StartAudioAsync(pipes, token);
            await StartWebcamAsync(options);
            // Recording is entered only after every part has started; a throw at any earlier step
            // goes to the catch below.
            SetState(RecorderState.Recording);
        }
        catch (Exception ex)
        {
            // Bersihkan berkas sisa dan pipa yang sempat jalan. Tanpa ini StopAsync tak
            // pernah dipanggil — pacer/ffmpeg/audio bocor dan rekaman berikutnya macet.
            await CleanupAsync();
            // State becomes Failed only after cleanup, and the rethrow gives the caller the
            // original exception.
            SetState(RecorderState.Failed, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Runs once for each emitted frame. The frame is composed in place at its own timestamp, then
    /// its first ByteLength bytes go to ffmpeg. Once cleanup has cleared the recorder, the frame is
    /// dropped.
    /// </summary>
    private void WriteFrame(FrameBuffer frame)
    {
        _compositor?.Compose(frame, frame.Timestamp);
        var pipe = _recorder?.VideoPipe;
        if (pipe is null)
        {
            return;
        }
        pipe.Write(frame.Data, 0, frame.ByteLength);
    }

    private void BuildMask(RecordingOptions options)
    {
        // Mask ikut ukuran output (region genap) agar indeksnya konsisten dengan bitmap.
        _mask = null;
        bool wantsAlpha = options.Output.WriteTransparentWebM;
        var shape = options.Shape;
        // A mask exists only for a Region target with a non-rectangular shape. In every other case
        // it stays null, and a WebM request only adds a warning.
        if (options.TargetKind != CaptureTargetKind.Region || shape is null || shape.IsRectangular)
        {
            if (wantsAlpha)
            {
                _warnings.Add("WebM transparan hanya berlaku untuk region berbentuk non-persegi; untuk target ini hanya MP4 yang dihasilkan.");
            }
            return;
        }
        // Bounds are rounded to even dimensions, the same rounding used for the region origin, so
        // mask indices line up with the frame bitmap.
        var maskShape = shape.WithBounds(shape.Bounds.ToEvenDimensions());
        _mask = MaskRle.FromShape(maskShape);
        // The mask image is written only when a WebM is wanted. If saving fails, recording goes
        // on, and post-processing later finds no mask file and skips the WebM.
        if (options.Output.WriteTransparentWebM && _session is not null)
        {
            try
            {
                ImageEncoder.SaveAlphaMask(_mask.Alpha, _mask.Width, _mask.Height, _session.MaskPath);
            }
            catch (Exception ex)
            {
                _warnings.Add("Mask tidak bisa disimpan, WebM transparan dilewati: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Straight alpha keeps transparency in the lossless intermediate; otherwise the masked-out
    /// area is flattened into RGB.
    /// </summary>
    private static MaskMode ResolveMaskMode(RecordingOptions options) => DecideLosslessIntermediate(options)
        ? MaskMode.StraightAlpha
        : MaskMode.FlattenRgb;

    /// <summary>
    /// Lossless sejati dipakai bila yang diminta kualitas alpha lossless, WebM transparan diminta,
    /// target berupa region dan bentuknya memang bukan persegi.
    /// </summary>
    private static bool DecideLosslessIntermediate(RecordingOptions options)
    {
        // Example: a circular region with Lossless quality and WebM requested gives true. The same
        // settings with a rectangle, or with WebM off, give false.
        var wantsLossless = options.Output.AlphaQuality == AlphaQuality.Lossless
                            && options.Output.WriteTransparentWebM
                            && options.TargetKind == CaptureTargetKind.Region;
        var shape = options.Shape;
        return wantsLossless && shape is not null && !shape.IsRectangular;
    }

    private static PipeSet BuildPipeSet(AudioOptions audio)
    {
        // The process ID, an underscore and a 32-digit hex GUID, cut to 24 characters. For process
        // 1234 that is "1234_" plus 19 GUID characters. A null mic or system name means that pipe
        // is not created.
        var unique = $"{Environment.ProcessId}_{Guid.NewGuid():N}"[..24];
        return new PipeSet(
            "screencraft_v_" + unique,
            audio.NeedsMic ? "screencraft_m_" + unique : null,
            audio.NeedsSystem ? "screencraft_s_" + unique : null);
    }

    private Func<PixelPoint> BuildOriginProvider(RecordingOptions options)
    {
        // The provider gives the screen position of the captured area's top-left corner to the
        // compositor.
        switch (options.TargetKind)
        {
            case CaptureTargetKind.Monitor:
            {
                // Monitor and region origins are fixed, so each is computed once and captured by
                // the lambda.
                var bounds = options.Monitor!.Bounds;
                var origin = new PixelPoint(bounds.Left, bounds.Top);
                return () => origin;
            }
            case CaptureTargetKind.Region:
            {
                var bounds = options.Shape!.Bounds.ToEvenDimensions();
                var origin = new PixelPoint(bounds.Left, bounds.Top);
                return () => origin;
            }
            // This branch covers every target kind other than Monitor and Region, and it expects
            // options.Window to be set.
            default:
            {
                nint handle = options.Window!.Handle;
                return () =>
                {
                    // Jendela bisa pindah; posisi diambil ulang per frame.
                    var bounds = WindowEnumerator.GetBounds(handle);
                    return new PixelPoint(bounds.Left, bounds.Top);
                };
            }
        }
    }

    private async Task StartAudioAsync(PipeSet pipes, CancellationToken token)
    {
        var audio = _options!.Audio;
        // Each source starts only after ffmpeg has connected to its pipe, so its first writes have
        // a reader. If a source fails to start, the recording continues with a warning. The
        // source's clock reads zero once the pacer is gone.
        if (pipes.Mic is not null && _recorder?.MicPipe is { } micPipe)
        {
            await _recorder.WaitMicConnectedAsync(token);
            _mic = new WasapiAudioSource(false, audio.MicDeviceId, audio.MicGain);
            if (!_mic.Start(micPipe, () => _pacer?.Elapsed ?? TimeSpan.Zero))
            {
                _warnings.Add("Mikrofon tidak aktif: " + _mic.StartError);
            }
        }
        if (pipes.System is not null && _recorder?.SystemPipe is { } systemPipe)
        {
            await _recorder.WaitSystemConnectedAsync(token);
            _systemAudio = new WasapiAudioSource(true, audio.SystemDeviceId, audio.SystemGain);
            if (!_systemAudio.Start(systemPipe, () => _pacer?.Elapsed ?? TimeSpan.Zero))
            {
                _warnings.Add("System audio tidak aktif: " + _systemAudio.StartError);
            }
        }
    }

    private async Task StartWebcamAsync(RecordingOptions options)
    {
        if (!options.Webcam.Enabled)
        {
            return;
        }
        _webcam = new WebcamSource();
        // Webcam frames are passed straight to the compositor from the source's own callback. If
        // the start fails, the source is disposed and the recording continues without it.
        var started = await _webcam.StartAsync(options.Webcam.DeviceId, (pixels, width, height, stride) =>
            _compositor?.SetWebcamFrame(pixels, width, height, stride));
        if (!started)
        {
            _warnings.Add("Webcam tidak aktif: " + _webcam.StartError);
            _webcam.Dispose();
            _webcam = null;
        }
    }

    private void OnTargetLost(object? sender, EventArgs e)
    {
        // Events outside Recording or Paused, such as during finalizing, are ignored.
        if (State is not (RecorderState.Recording or RecorderState.Paused))
        {
            return;
        }
        _targetLost = true;
        _warnings.Add("Target capture ditutup; rekaman dihentikan otomatis.");
        // Stopping is pushed to the thread pool and not awaited. The capture event handler returns
        // at once, while StopAsync disposes that same capture and may block for up to 5 s. A stop
        // that throws ends Failed after cleanup, as a failed start does, so the next start runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await StopAsync();
            }
            catch (Exception ex)
            {
                await CleanupAsync();
                SetState(RecorderState.Failed, ex.Message);
            }
        });
    }

    // ---------------------------------------------------------------- kontrol

    public void Pause()
    {
        // Ignored in any state other than Recording.
        if (State != RecorderState.Recording)
        {
            return;
        }
        _pacer?.Pause();
        SetState(RecorderState.Paused);
    }

    public void Resume()
    {
        // Ignored in any state other than Paused.
        if (State != RecorderState.Paused)
        {
            return;
        }
        _pacer?.Resume();
        SetState(RecorderState.Recording);
    }

    /// <summary>Menyimpan frame capture terakhir sebagai gambar.</summary>
    public string? GrabCurrentFrame()
    {
        // Returns null when no capture is live or when no frame has arrived yet.
        if (_capture is null || _options is null || _session is null)
        {
            return null;
        }
        // A fresh buffer is used, so the pacer's own frame is never touched.
        var frame = new FrameBuffer(_capture.OutputWidth, _capture.OutputHeight);
        if (!_capture.TryCopyLatest(frame))
        {
            return null;
        }
        // PNG keeps straight alpha outside the mask; every other format is flattened.
        bool pngOut = _options.Output.ScreenshotFormat == ImageFormat.Png;
        _mask?.Apply(frame, pngOut ? MaskMode.StraightAlpha : MaskMode.FlattenRgb, _options.Output.FlattenBackground);
        // Example: a grab at 14:03:09 gets the name BaseName_frame_140309 plus the format's
        // extension, in the session directory.
        string path = Path.Combine(
            _session.Directory,
            $"{_session.BaseName}_frame_{DateTime.Now:HHmmss}{ImageEncoder.Extension(_options.Output.ScreenshotFormat)}");
        ImageEncoder.Save(frame, path, _options.Output.ScreenshotFormat, _options.Output.JpegQuality, _options.Output.FlattenBackground);
        return path;
    }

    public async Task StopAsync()
    {
        lock (_stopGate)
        {
            if (State is not (RecorderState.Recording or RecorderState.Paused))
            {
                return;
            }
            // Setting Finalizing under the gate makes a second concurrent StopAsync call (for
            // example from target loss) return at the guard above.
            State = RecorderState.Finalizing;
        }
        // State is already Finalizing; this call only raises StateChanged, outside the lock.
        SetState(RecorderState.Finalizing);

        var options = _options!;
        var session = _session!;
        // Read before the pacer stops, so the duration covers the recording itself and not the
        // teardown.
        _finalDuration = _pacer?.Elapsed ?? TimeSpan.Zero;
        // Size is read now because _capture is cleared further down.
        int width = _capture?.OutputWidth ?? 0;
        int height = _capture?.OutputHeight ?? 0;
        bool hasAudio = options.Audio.NeedsMic || options.Audio.NeedsSystem;

        DiagLog.Write("stop: pacer");
        // Every producer stops before ffmpeg is closed, so nothing writes to pipes that are being
        // shut.
        _pacer?.Stop();
        DiagLog.Write("stop: webcam");
        _webcam?.Stop();
        DiagLog.Write("stop: mic");
        _mic?.Stop();
        DiagLog.Write("stop: system audio");
        _systemAudio?.Stop();
        DiagLog.Write("stop: producers stopped, closing ffmpeg");

        // Stays -1 when there is no recorder, and the exit-code check below then treats that as a
        // failure.
        int exitCode = -1;
        string stderr = string.Empty;
        if (_recorder is not null)
        {
            exitCode = await _recorder.StopAsync();
            DiagLog.Write($"stop: ffmpeg exit {exitCode}");
            DiagLog.Write("stop: reading stderr tail");
            stderr = _recorder.StdErrTail;
            DiagLog.Write("stop: stderr tail read");
        }

        // The field is cleared first, so CleanupAsync will not dispose the capture a second time.
        var captureToDispose = _capture;
        _capture = null;
        if (captureToDispose is not null)
        {
            DiagLog.Write("stop: capture dispose start");
            // Dispose runs on the thread pool and is awaited for at most 5 s. On timeout the stop
            // continues while the dispose task keeps running.
            var disposeTask = Task.Run(captureToDispose.Dispose);
            var done = await Task.WhenAny(disposeTask, Task.Delay(TimeSpan.FromSeconds(5))) == disposeTask;
            DiagLog.Write(done ? "stop: capture dispose done" : "stop: capture dispose TIMEOUT 5s, continuing");
        }

        if (exitCode != 0)
        {
            // On this route there is no post-processing and no metadata. Cleanup, Failed and
            // Finished with Success false follow.
            string error = exitCode == -2
                ? "ffmpeg tidak selesai dalam batas waktu; file mungkin tidak lengkap."
                : $"ffmpeg berhenti dengan kode {exitCode}. {stderr.Trim()}";
            await CleanupAsync();
            SetState(RecorderState.Failed, error);
            Finished?.Invoke(this, new RecordingFinishedEventArgs
            {
                Success = false,
                Error = error,
                Duration = _finalDuration,
                Warnings = [.. _warnings],
            });
            return;
        }

        // Null when the live file is not the final MP4, that is, a lossless intermediate or a
        // temporary MP4.
        string? mp4Path = _losslessIntermediate || _liveMp4IsTemporary ? null : session.Mp4Path;
        DiagLog.Write("stop: post-processing start");
        var (processedMp4, webmPath) = await RunPostProcessingAsync(options, session, width, height, hasAudio);
        DiagLog.Write("stop: post-processing done");
        if (processedMp4 is not null) mp4Path = processedMp4;
        // This covers both a WebM that failed and a WebM that was skipped.
        if (_liveMp4IsTemporary && webmPath is null)
        {
            // Jalur live yang disepakati adalah file MP4 sementara. Jika WebM tidak terbentuk, file live
            // tersebut tidak boleh hilang; selamatkan menjadi MP4 final.
            mp4Path = RescueTemporaryLiveFile(session);
            if (mp4Path is not null)
            {
                _warnings.Add("WebM transparan tidak dihasilkan, jadi rekaman disimpan sebagai MP4.");
            }
        }

        DiagLog.Write("stop: writing metadata");
        // Written after post-processing so its warnings are included. The pacer has been stopped
        // but not yet disposed, so its counters are still readable.
        session.WriteMetadata(new
        {
            appName = "ScreenCraft",
            appVersion = AppVersion.Name,
            appVersionCode = AppVersion.Code,
            startedAt = session.StartedAt,
            duration = _finalDuration.ToString(),
            frameWidth = width,
            frameHeight = height,
            frameRate = options.Output.FrameRate,
            encoder = _encoder,
            captureTarget = options.TargetKind.ToString(),
            captureShape = options.Shape?.Kind.ToString(),
            audioMode = options.Audio.Mode.ToString(),
            alphaQuality = options.Output.AlphaQuality.ToString(),
            framesEmitted = _pacer?.FramesEmitted ?? 0L,
            framesDuplicatedForCfr = _pacer?.DuplicatedFrames ?? 0L,
            framesLaggedForCfr = _pacer?.LaggedFrames ?? 0L,
            targetClosed = _targetLost,
            warnings = _warnings,
        });
        DiagLog.Write("stop: metadata written");
        session.CleanupWorkFiles(false);
        // The temporary live MP4 is deleted only once a WebM exists, so the recording is never
        // lost.
        if (_liveMp4IsTemporary && webmPath is not null)
        {
            TryDeleteTemporaryLiveFile(session);
        }
        DiagLog.Write("stop: work files cleaned");
        // Cleanup comes before Idle, so a handler of Finished can start a new recording at once.
        await CleanupAsync();
        SetState(RecorderState.Idle);
        DiagLog.Write("stop: idle, finished");
        Finished?.Invoke(this, new RecordingFinishedEventArgs
        {
            Success = true,
            Mp4Path = mp4Path is not null && File.Exists(mp4Path) ? mp4Path : null,
            WebMPath = webmPath is not null && File.Exists(webmPath) ? webmPath : null,
            Duration = _finalDuration,
            Warnings = [.. _warnings],
        });
    }

    /// <summary>Pasca-proses: MP4 dari video lossless dan/atau WebM straight-alpha dari mask persisten.</summary>
    private async Task<(string? Mp4, string? WebM)> RunPostProcessingAsync(
        RecordingOptions options, RecordingSession session, int width, int height, bool hasAudio)
    {
        // A WebM needs a mask, so a request without one is dropped here.
        bool wantsWebM = options.Output.WriteTransparentWebM && _mask is not null;
        // With nothing to produce, PostProcessing is never entered.
        if (!wantsWebM && !_losslessIntermediate)
        {
            return (null, null);
        }
        string? ffmpeg = FFmpegLocator.Find();
        if (ffmpeg is null)
        {
            // On the lossless route this means no MP4 is made; only the intermediate stays.
            _warnings.Add("ffmpeg hilang sebelum post-process; hanya file live yang tersimpan.");
            return (null, null);
        }
        SetState(RecorderState.PostProcessing);
        var processor = new PostProcessor(ffmpeg);
        // Progress from the processor is passed on as this controller's PostProgress event.
        processor.Progress += (_, progress) => PostProgress?.Invoke(this, progress);

        string? mp4 = null;
        string? webm = null;
        // The MP4 and the WebM are made independently from the same intermediate. A failure in one
        // adds a warning and does not stop the other.
        if (_losslessIntermediate)
        {
            if (options.Output.WriteMp4)
            {
                var result = await processor.CreateMp4FromLosslessAsync(
                    session.IntermediatePath, session.Mp4Path, _encoder, options.Output.Quality,
                    options.Output.FlattenBackground, width, height, options.Output.FrameRate,
                    hasAudio, _finalDuration, default);
                if (result.Success) mp4 = result.OutputPath;
                else _warnings.Add("MP4 gagal dibuat: " + result.Error);
            }
            if (wantsWebM)
            {
                var result = await processor.CreateWebMFromLosslessAsync(
                    session.IntermediatePath, session.WebMPath,
                    options.Output.WebMQuality, _finalDuration, CancellationToken.None);
                if (result.Success) webm = result.OutputPath;
                else _warnings.Add("WebM transparan gagal dibuat: " + result.Error);
            }
        }
        else if (wantsWebM)
        {
            // The lossy route masks the live encode with the saved mask image.
            string source = _liveOutputPath ?? session.Mp4Path;
            if (!File.Exists(session.MaskPath))
            {
                _warnings.Add("Mask tidak tersedia; WebM transparan dilewati.");
            }
            else
            {
                var result = await processor.CreateAlphaWebMAsync(
                    source, session.MaskPath, session.WebMPath,
                    options.Output.WebMQuality, _finalDuration, CancellationToken.None);
                if (result.Success) webm = result.OutputPath;
                else _warnings.Add("WebM transparan gagal dibuat: " + result.Error);
            }
        }
        return (mp4, webm);
    }

    private string? RescueTemporaryLiveFile(RecordingSession session)
    {
        // MP4 live sementara dipindahkan (bukan disalin) menjadi MP4 final.
        try
        {
            // Returns null when the temporary file is missing or cannot be moved; the move
            // replaces any existing Mp4Path file.
            if (!File.Exists(session.TemporaryMp4Path))
            {
                return null;
            }
            File.Move(session.TemporaryMp4Path, session.Mp4Path, overwrite: true);
            return session.Mp4Path;
        }
        catch (Exception ex)
        {
            _warnings.Add("File rekaman tidak bisa dipindahkan ke folder output: " + ex.Message);
            return null;
        }
    }

    private void TryDeleteTemporaryLiveFile(RecordingSession session)
    {
        try
        {
            if (File.Exists(session.TemporaryMp4Path))
            {
                File.Delete(session.TemporaryMp4Path);
            }
        }
        catch (Exception)
        {
            // File aman dibiarkan jika tidak bisa dihapus; jalur hasil sudah tersedia.
        }
    }

    /// <summary>Meneruskan klik ke kompositor beserta waktu rekaman saat ini.</summary>
    public void ReportClick(PixelPoint position, MouseButtonKind button)
        => _compositor?.OnClick(position, button, _pacer?.Elapsed ?? TimeSpan.Zero);

    // ---------------------------------------------------------------- utilitas

    private void SetState(RecorderState state, string? message = null)
    {
        // StateChanged is raised on the calling thread, which is a thread-pool thread when the
        // stop came from target loss.
        State = state;
        StateChanged?.Invoke(this, new RecordingStateEventArgs { State = state, Message = message });
    }

    private async Task CleanupAsync()
    {
        DiagLog.Write("cleanup: start");
        // The pacer stops first, because its thread grabs from the capture and writes to ffmpeg.
        _pacer?.Dispose(); _pacer = null;
        if (_capture is not null)
        {
            _capture.TargetLost -= OnTargetLost;
            _capture.Dispose();
            _capture = null;
        }
        DiagLog.Write("cleanup: webcam");
        _webcam?.Dispose(); _webcam = null;
        DiagLog.Write("cleanup: mic");
        _mic?.Dispose(); _mic = null;
        DiagLog.Write("cleanup: system audio");
        _systemAudio?.Dispose(); _systemAudio = null;
        // ffmpeg is closed only after everything that writes into its pipes has been disposed.
        if (_recorder is not null)
        {
            await _recorder.DisposeAsync();
            _recorder = null;
        }
        _compositor?.Dispose(); _compositor = null;
        // The D3D device goes last because the capture was created on it.
        _d3d?.Dispose(); _d3d = null;
        _mask = null;
        DiagLog.Write("cleanup: done");
    }

    public async ValueTask DisposeAsync()
    {
        // A second call does nothing. A running recording is torn down without post-processing,
        // metadata or Finished.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        await CleanupAsync();
    }
}
