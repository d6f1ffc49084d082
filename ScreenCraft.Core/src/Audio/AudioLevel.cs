using System.Globalization;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ScreenCraft.Core.Storage;

namespace ScreenCraft.Core.Audio;

/// <summary>Konversi level puncak untuk meter audio di UI.</summary>
public static class AudioLevel
{
    /// <summary>The meter spans -60..0 dBFS; anything quieter reads as empty.</summary>
    private const double MeterFloorDb = -60;

    /// <summary>Linear peak (1 = full scale) to dBFS; zero or less is negative infinity.</summary>
    public static double ToDb(double linear) =>
        linear > 0 ? 20 * Math.Log10(linear) : double.NegativeInfinity;

    /// <summary>0..1 across -60..0 dB; negative infinity gives 0, and above 0 dB stays at 1.</summary>
    public static double ToMeterFraction(double db) =>
        db > MeterFloorDb ? Math.Min(1, (db - MeterFloorDb) / -MeterFloorDb) : 0;

    /// <summary>Whole decibels such as "-12 dB"; silence (negative infinity) reads "Senyap".</summary>
    public static string FormatDb(double db) =>
        double.IsNegativeInfinity(db)
            ? "Senyap"
            // Rounding to an int first avoids "-0 dB" for values just below zero.
            : ((int)Math.Round(db)).ToString(CultureInfo.InvariantCulture) + " dB";
}

/// <summary>
/// Menangkap perangkat audio hanya untuk mengukur puncaknya (meter di panel utama); tidak menulis
/// apa pun. Gagal start tidak dilempar: meter cukup tetap senyap.
/// </summary>
public sealed class AudioLevelMonitor : IDisposable
{
    private readonly object _peakLock = new();
    private MMDevice? _device;
    private WasapiRecorder? _capture;
    private int _bytesPerSample;
    private bool _isFloat;
    private float _peak;

    public void Start(bool loopback, string? deviceId)
    {
        Stop();
        _device = AudioDeviceEnumerator.Resolve(deviceId, loopback ? DataFlow.Render : DataFlow.Capture);
        if (_device is null)
        {
            return;
        }

        try
        {
            _capture = WasapiAudioSource.Open(_device, loopback);
            if (!WasapiAudioSource.TryGetSampleKind(_capture.WaveFormat, out _isFloat))
            {
                Stop();
                return;
            }
            _bytesPerSample = _capture.WaveFormat.BitsPerSample / 8;
            _capture.DataAvailable += OnDataAvailable;
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            DiagLog.Write("level monitor: start failed: " + ex.Message);
            Stop();
        }
    }

    public void Stop()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            try
            {
                // Dispose stops the recording and waits for its capture thread.
                _capture.Dispose();
            }
            catch (Exception ex)
            {
                DiagLog.Write("level monitor: stop failed: " + ex.Message);
            }
            _capture = null;
        }
        _device?.Dispose();
        _device = null;
        lock (_peakLock)
        {
            _peak = 0;
        }
    }

    /// <summary>Peak since the previous call, linear 0..1 (float devices may exceed 1).</summary>
    public double TakePeak()
    {
        lock (_peakLock)
        {
            float peak = _peak;
            _peak = 0;
            return peak;
        }
    }

    public void Dispose() => Stop();

    private void OnDataAvailable(ReadOnlySpan<byte> data, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if ((flags & AudioClientBufferFlags.Silent) != 0)
        {
            return;
        }
        float peak = 0;
        for (int i = 0; i + _bytesPerSample <= data.Length; i += _bytesPerSample)
        {
            peak = Math.Max(peak, Math.Abs(WasapiAudioSource.ReadSample(data.Slice(i, _bytesPerSample), _isFloat)));
        }

        lock (_peakLock)
        {
            _peak = Math.Max(_peak, peak);
        }
    }
}
