using NAudio.CoreAudioApi;

namespace ScreenCraft.Core.Audio;

/// <summary>
/// A candidate audio endpoint, exposed so the UI can populate pickers.
/// </summary>
public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault, bool IsLoopback)
{
    public override string ToString() => IsDefault ? $"{Name} (default)" : Name;
}

public static class AudioDeviceEnumerator
{
    public static IReadOnlyList<AudioDeviceInfo> Capture() =>
        List(DataFlow.Capture, false);

    /// <summary>
    /// Render endpoints are flagged as loopback: recording an output device means capturing what it
    /// plays.
    /// </summary>
    public static IReadOnlyList<AudioDeviceInfo> Render() =>
        List(DataFlow.Render, true);

    private static IReadOnlyList<AudioDeviceInfo> List(DataFlow flow, bool loopback)
    {
        var result = new List<AudioDeviceInfo>();

        try
        {
            using var enumerator = new MMDeviceEnumerator();

            string? defaultId = null;
            // If there is no readable default, every IsDefault is simply false.
            try
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
                defaultId = defaultDevice.ID;
            }
            catch
            {
            }

            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                // Each device is disposed once its ID and name are copied.
                using (device)
                {
                    result.Add(new AudioDeviceInfo(
                        device.ID,
                        device.FriendlyName,
                        device.ID == defaultId,
                        loopback));
                }
            }
        }
        catch (Exception)
        {
            // No audio subsystem, or MMDevice is unavailable (e.g. stripped Server SKU).
        }

        // The stable sort puts the default first and keeps the rest in order. After a failure,
        // whatever was collected so far is returned, possibly empty.
        return result.OrderByDescending(d => d.IsDefault).ToList();
    }

    /// <summary>
    /// Resolves the active device with the given <paramref name="deviceId"/>, falling back to the
    /// default endpoint when the id is empty or the device is not found. Returns null when no
    /// device can be resolved.
    /// </summary>
    internal static MMDevice? Resolve(string? deviceId, DataFlow flow)
    {
        // The caller owns the returned device and must dispose it. The enumerator is disposed on
        // every path.
        var enumerator = new MMDeviceEnumerator();

        try
        {
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                {
                    if (device.ID == deviceId)
                    {
                        enumerator.Dispose();
                        return device;
                    }

                    device.Dispose();
                }
            }

            // Reached when the id is blank or not among the active devices.
            var fallback = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            enumerator.Dispose();

            return fallback;
        }
        catch
        {
            enumerator.Dispose();
            // Null when no default endpoint exists or enumeration throws.
            return null;
        }
    }
}
