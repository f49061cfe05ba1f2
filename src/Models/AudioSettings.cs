namespace ClipFit.App.Models;

public static class AudioModeExtensions
{
    /// <summary>
    /// Both mode captures system audio as well as the microphone.
    /// </summary>
    public static bool CapturesSystemAudio(this AudioMode mode)
        => mode is AudioMode.SystemAudio or AudioMode.Both;

    public static bool CapturesMicrophone(this AudioMode mode)
        => mode is AudioMode.Microphone or AudioMode.Both;
}

/// <summary>
/// Mute and volume stay separate, so unmuting restores the earlier level instead of resetting it.
/// </summary>
public sealed class AudioSettings
{
    public AudioMode Mode { get; set; }
    public string? PlaybackDeviceId { get; set; }
    public string? MicrophoneDeviceId { get; set; }
    /// <summary>
    /// Whether the microphone is muted in the recorder panel — independent of <see cref="Mode"/>, so
    /// muting/unmuting here never clobbers System Audio.
    /// </summary>
    public bool MicrophoneMuted { get; set; }
    /// <summary>Whether system audio (Playback/the game) is muted in the recorder panel.</summary>
    public bool SystemAudioMuted { get; set; }
    /// <summary>System audio volume, 0..1 (default 1.0). Applied to the capture source — controls what gets recorded, not just a UI control.</summary>
    public double SystemAudioVolume { get; set; } = 1.0;
    /// <summary>Microphone volume, 0..1 (default 1.0). Applied to the capture source.</summary>
    public double MicrophoneVolume { get; set; } = 1.0;

    /// <summary>Value copy.</summary>
    public AudioSettings Clone() => new()
    {
        Mode = Mode,
        PlaybackDeviceId = PlaybackDeviceId,
        MicrophoneDeviceId = MicrophoneDeviceId,
        MicrophoneMuted = MicrophoneMuted,
        SystemAudioMuted = SystemAudioMuted,
        SystemAudioVolume = SystemAudioVolume,
        MicrophoneVolume = MicrophoneVolume,
    };
}
