using NAudio.CoreAudioApi;

namespace ClipFit.App.Services.Audio;

/// <summary>
/// The active playback and recording endpoints Windows knows about, and the lookup of a saved
/// endpoint id. An empty or null id means "follow the Windows default".
/// </summary>
public static class AudioDeviceCatalog
{
    public static List<AudioDeviceInfo> GetPlaybackDevices() => GetDevices(DataFlow.Render);

    public static List<AudioDeviceInfo> GetCaptureDevices() => GetDevices(DataFlow.Capture);

    private static List<AudioDeviceInfo> GetDevices(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDeviceInfo>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
                devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName));
        }
        return devices;
    }

    /// <summary>Name of the current default endpoint, or null when there is none.</summary>
    public static string? TryGetDefaultDeviceName(DataFlow flow)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia))
                return null;
            using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            return device.FriendlyName;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The saved endpoint when it is still active, else null with <paramref name="selectionWasStale"/>
    /// set, so the caller can offer the default instead of recording from another device unasked.
    /// No saved id gives the current default, or null when the system has none.
    /// </summary>
    public static MMDevice? TryResolveDevice(DataFlow flow, string? deviceId, out bool selectionWasStale)
    {
        selectionWasStale = false;
        using var enumerator = new MMDeviceEnumerator();
        if (string.IsNullOrEmpty(deviceId))
        {
            return enumerator.HasDefaultAudioEndpoint(flow, Role.Multimedia)
                ? enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia)
                : null;
        }

        try
        {
            var device = enumerator.GetDevice(deviceId);
            if (device.State == DeviceState.Active && device.DataFlow == flow)
                return device;
            device.Dispose();
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // GetDevice fails for an id Windows no longer knows.
        }
        selectionWasStale = true;
        return null;
    }
}
