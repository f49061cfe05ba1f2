using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ClipFit.App.Services.Audio;

/// <summary>
/// Watches Windows' default audio endpoint. Fires <see cref="DevicesChanged"/>
/// when the default render or capture device changes (Surface Headphones
/// connect/disconnect, Bluetooth mic switching, etc.). Callers typically react
/// to that by re-running the device catalog and, if a selected device vanished,
/// falling back to the system default.
/// </summary>
public sealed class AudioDeviceChangeNotifier : IMMNotificationClient, IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed last, after the callback is unregistered.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();
    private bool _disposed;

    public event EventHandler? DevicesChanged;

    public AudioDeviceChangeNotifier()
    {
        // Registration happens in the constructor, so events can arrive on a COM thread before the
        // caller subscribes; handlers run on that thread, not the UI thread.
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Raise();
    public void OnDeviceAdded(string pwstrDeviceId) => Raise();
    public void OnDeviceRemoved(string deviceId) => Raise();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => Raise();
    /// <summary>
    /// Property changes are deliberately not forwarded, so renames or format tweaks never raise
    /// DevicesChanged.
    /// </summary>
    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        // ignored
    }

    private void Raise() => DevicesChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before unregistering so a second Dispose is a no-op even if unregistering throws.
        _disposed = true;
        try
        {
            _enumerator.UnregisterEndpointNotificationCallback(this);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The enumerator may already be detached during shutdown.
        }

        _enumerator.Dispose();
    }
}
