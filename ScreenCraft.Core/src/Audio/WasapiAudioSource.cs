using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using ScreenCraft.Core.Models;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Audio;

/// <summary>
/// Menangkap satu perangkat WASAPI (mikrofon, atau loopback perangkat output) dan menulis PCM
/// 48 kHz stereo s16le ke pipa ffmpeg, selaras dengan jam rekaman.
/// </summary>
/// <remarks>
/// Every converted chunk is anchored to the clock reading at its arrival. One writer thread puts
/// it at that position in the stream: a gap is filled with silence, an overlap (pause, device
/// clock running fast) is trimmed. While the device delivers nothing, as loopback does while
/// nothing plays, the writer pads silence so ffmpeg never waits on this input.
/// </remarks>
public sealed class WasapiAudioSource : IDisposable
{
    private const int OutputRate = AudioOptions.SampleRate;
    private const int FrameBytes = AudioOptions.Channels * AudioOptions.BytesPerSample;

    /// <summary>
    /// Misalignment a chunk may have before it is padded or trimmed; it absorbs delivery jitter.
    /// </summary>
    private const long ToleranceFrames = OutputRate * 40 / 1000;

    /// <summary>
    /// With nothing queued, silence is added once the stream lags the clock by IdleLag, and only up
    /// to IdleHeadroom behind it, leaving room for data still in flight.
    /// </summary>
    private const long IdleLagFrames = OutputRate * 200 / 1000;
    private const long IdleHeadroomFrames = OutputRate * 100 / 1000;

    /// <summary>Beyond this much queued audio (the pipe is stalled) new chunks are dropped.</summary>
    private const long MaxPendingFrames = OutputRate * 2;

    private static readonly byte[] Silence = new byte[OutputRate / 10 * FrameBytes];

    private readonly bool _loopback;
    private readonly string? _deviceId;
    private readonly float _gain;
    private readonly object _queueLock = new();
    private readonly Queue<(long StartFrame, byte[] Pcm)> _pending = new();
    private long _pendingFrames;

    private MMDevice? _device;
    private WasapiRecorder? _capture;
    private Thread? _writer;
    private Stream? _pipe;
    private Func<TimeSpan> _clock = () => TimeSpan.Zero;
    private WaveFormat? _format;
    private bool _isFloat;
    private int _centerIndex;
    private WdlResampler? _resampler;
    private long _writtenFrames;
    private volatile bool _stopping;
    private bool _disposed;

    public string? StartError { get; private set; }

    public WasapiAudioSource(bool loopback, string? deviceId, float gain)
    {
        _loopback = loopback;
        _deviceId = deviceId;
        _gain = gain;
    }

    public bool Start(Stream pipe, Func<TimeSpan> clock)
    {
        _pipe = pipe;
        _clock = clock;
        // The writer runs even when the device fails, so the pipe still carries silence: ffmpeg
        // reads every input in step, and a silent input lets the recording go on without it.
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = _loopback ? "ScreenCraft system audio" : "ScreenCraft mic" };
        _writer.Start();
        _device = AudioDeviceEnumerator.Resolve(_deviceId, _loopback ? DataFlow.Render : DataFlow.Capture);
        if (_device is null)
        {
            StartError = _loopback ? "Perangkat output audio tidak ditemukan." : "Mikrofon tidak ditemukan.";
            return false;
        }

        try
        {
            _capture = Open(_device, _loopback);
            _format = _capture.WaveFormat;
            if (!TryGetSampleKind(_format, out _isFloat))
            {
                StartError = $"Format audio perangkat tidak didukung ({_format}).";
                return false;
            }
            _centerIndex = CenterChannelIndex(_format);
            _resampler = _format.SampleRate == OutputRate ? null : CreateResampler(_format.SampleRate);

            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            StartError = "Perangkat audio gagal dibuka: " + ex.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stops capture and lets the writer pad up to the (by now frozen) clock, so the track ends
    /// with the video. The join is bounded: a write blocked on a stalled ffmpeg is released by the
    /// controller closing the pipe, which the writer survives.
    /// </summary>
    public void Stop()
    {
        if (_stopping)
        {
            return;
        }
        _stopping = true;
        try
        {
            _capture?.StopRecording();
        }
        catch (Exception ex)
        {
            DiagLog.Write("audio: stop capture failed: " + ex.Message);
        }
        _writer?.Join(TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Stop();
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }
        _device?.Dispose();
        _device = null;
    }

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (_stopping || buffer.IsEmpty)
        {
            return;
        }
        long endFrame = FramesAt(_clock());

        // A packet flagged silent must be read as silence whatever its bytes hold.
        float[] stereo = (flags & AudioClientBufferFlags.Silent) != 0
            ? new float[buffer.Length / _format!.BlockAlign * 2]
            : ToStereo(buffer, _format!.Channels, _format.BitsPerSample / 8, _isFloat, _centerIndex);
        if (_resampler is not null)
        {
            stereo = Resample(_resampler, stereo, (double)OutputRate / _format.SampleRate);
        }
        byte[] pcm = ToPcm16(stereo, _gain);
        long frames = pcm.Length / FrameBytes;
        if (frames == 0)
        {
            return;
        }

        lock (_queueLock)
        {
            if (_pendingFrames + frames > MaxPendingFrames)
            {
                return;
            }
            // The chunk's last sample was captured just before it arrived, so it starts its own
            // length before the clock reading.
            _pending.Enqueue((endFrame - frames, pcm));
            _pendingFrames += frames;
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // The writer keeps padding silence, so a lost device only leaves the rest of the track
        // silent.
        if (e.Exception is not null)
        {
            DiagLog.Write("audio: capture stopped: " + e.Exception.Message);
        }
    }

    private void WriteLoop()
    {
        try
        {
            while (!_stopping)
            {
                Thread.Sleep(20);
                Pump(false);
            }
            Pump(true);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // ffmpeg closed the pipe; this track simply ends here.
            DiagLog.Write("audio: pipe write stopped: " + ex.Message);
        }
    }

    private void Pump(bool final)
    {
        while (TryDequeue(out long startFrame, out byte[] pcm))
        {
            WriteChunk(startFrame, pcm);
        }
        long now = FramesAt(_clock());
        if (final)
        {
            WriteSilence(now - _writtenFrames);
        }
        else if (now - _writtenFrames > IdleLagFrames)
        {
            WriteSilence(now - IdleHeadroomFrames - _writtenFrames);
        }
    }

    private bool TryDequeue(out long startFrame, out byte[] pcm)
    {
        lock (_queueLock)
        {
            if (_pending.TryDequeue(out var chunk))
            {
                _pendingFrames -= chunk.Pcm.Length / FrameBytes;
                (startFrame, pcm) = chunk;
                return true;
            }
        }
        startFrame = 0;
        pcm = [];
        return false;
    }

    private void WriteChunk(long startFrame, byte[] pcm)
    {
        long gap = startFrame - _writtenFrames;
        long skipFrames = 0;
        if (gap > ToleranceFrames)
        {
            WriteSilence(gap);
        }
        else if (gap < -ToleranceFrames)
        {
            // Audio captured while the clock stood still (pause) overlaps what is already written.
            skipFrames = Math.Min(-gap, pcm.Length / FrameBytes);
        }

        int offset = (int)skipFrames * FrameBytes;
        if (offset < pcm.Length)
        {
            _pipe!.Write(pcm, offset, pcm.Length - offset);
            _writtenFrames += (pcm.Length - offset) / FrameBytes;
        }
    }

    private void WriteSilence(long frames)
    {
        while (frames > 0)
        {
            int count = (int)Math.Min(frames, Silence.Length / FrameBytes);
            _pipe!.Write(Silence, 0, count * FrameBytes);
            _writtenFrames += count;
            frames -= count;
        }
    }

    /// <summary>
    /// Shared mode in the device's own mix format; loopback captures what a render device plays.
    /// </summary>
    internal static WasapiRecorder Open(MMDevice device, bool loopback)
    {
        var builder = new WasapiRecorderBuilder().WithDevice(device);
        return (loopback ? builder.WithLoopbackCapture() : builder).Build();
    }

    private static long FramesAt(TimeSpan time) => (long)(time.TotalSeconds * OutputRate);

    /// <summary>
    /// Shared-mode WASAPI usually delivers 32-bit float; integer PCM of 16, 24 or 32 bits is read
    /// too. WAVEFORMATEXTENSIBLE carries the sample kind in its SubFormat.
    /// </summary>
    internal static bool TryGetSampleKind(WaveFormat format, out bool isFloat)
    {
        bool extensible = format is WaveFormatExtensible;
        Guid subFormat = format is WaveFormatExtensible ext ? ext.SubFormat : Guid.Empty;
        isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                  || (extensible && subFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
        bool isPcm = format.Encoding == WaveFormatEncoding.Pcm
                     || (extensible && subFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM);

        return isFloat
            ? format.BitsPerSample == 32
            : isPcm && format.BitsPerSample is 16 or 24 or 32;
    }

    /// <summary>Reads one sample of <paramref name="bytes"/>.Length bytes as -1..1.</summary>
    internal static float ReadSample(ReadOnlySpan<byte> bytes, bool isFloat) => bytes.Length switch
    {
        4 when isFloat => BinaryPrimitives.ReadSingleLittleEndian(bytes),
        2 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
        // 24-bit: shifting into the top of an int sign-extends it.
        3 => ((bytes[0] << 8) | (bytes[1] << 16) | (bytes[2] << 24)) / 2147483648f,
        _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f,
    };

    /// <summary>
    /// The front centre sits at index 2 whenever the channel mask holds front left, right and
    /// centre (5.1 and 7.1 layouts); it carries film dialogue, so the stereo downmix keeps it.
    /// </summary>
    private static int CenterChannelIndex(WaveFormat format) =>
        format is WaveFormatExtensible ext && format.Channels > 2 && (ext.ChannelMask & 0x7) == 0x7 ? 2 : -1;

    /// <summary>
    /// Interleaved stereo floats from any channel count: mono is doubled, extra channels beyond
    /// front left/right are dropped except the centre, mixed in at -3 dB.
    /// </summary>
    private static float[] ToStereo(ReadOnlySpan<byte> data, int channels, int bytesPerSample, bool isFloat, int centerIndex)
    {
        int blockAlign = channels * bytesPerSample;
        int frames = data.Length / blockAlign;
        var stereo = new float[frames * 2];
        for (int f = 0; f < frames; f++)
        {
            var frame = data.Slice(f * blockAlign, blockAlign);
            float left = ReadSample(frame[..bytesPerSample], isFloat);
            float right = channels == 1 ? left : ReadSample(frame.Slice(bytesPerSample, bytesPerSample), isFloat);
            if (centerIndex >= 0)
            {
                float center = 0.7071f * ReadSample(frame.Slice(centerIndex * bytesPerSample, bytesPerSample), isFloat);
                left += center;
                right += center;
            }
            stereo[f * 2] = left;
            stereo[f * 2 + 1] = right;
        }
        return stereo;
    }

    private static WdlResampler CreateResampler(int inputRate)
    {
        var resampler = new WdlResampler();
        resampler.SetMode(true, 2, false);
        resampler.SetFilterParms();
        // Input-driven: each call hands over whatever the device delivered.
        resampler.SetFeedMode(true);
        resampler.SetRates(inputRate, OutputRate);
        return resampler;
    }

    /// <summary>
    /// Resamples one chunk of stereo frames; the resampler keeps its state between chunks, so
    /// consecutive chunks join without clicks.
    /// </summary>
    private static float[] Resample(WdlResampler resampler, float[] stereo, double ratio)
    {
        int inFrames = stereo.Length / 2;
        int wanted = resampler.ResamplePrepare(inFrames, 2, out Span<float> input);
        int fed = Math.Min(wanted, inFrames);
        stereo.AsSpan(0, fed * 2).CopyTo(input);

        var output = new float[((int)Math.Ceiling(fed * ratio) + 16) * 2];
        int outFrames = resampler.ResampleOut(output, fed, output.Length / 2, 2);
        return output[..(outFrames * 2)];
    }

    /// <summary>Applies the gain and clamps to the 16-bit range, little-endian.</summary>
    private static byte[] ToPcm16(ReadOnlySpan<float> samples, float gain)
    {
        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            float value = Math.Clamp(samples[i] * gain, -1f, 1f);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)MathF.Round(value * 32767f));
        }
        return pcm;
    }
}
