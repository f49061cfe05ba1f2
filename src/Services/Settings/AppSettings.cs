using ClipFit.App.Models;

namespace ClipFit.App.Services.Settings;

/// <summary>
/// Everything the app remembers between runs. Enums are kept as their names so the file does not
/// depend on enum numbering; the defaults are the recorder's own defaults.
/// </summary>
public sealed class AppSettings
{
    private static readonly RecordingSettings Recording = new();
    private static readonly HotkeyBinding StartStop = HotkeyBinding.StartStopDefault();
    private static readonly HotkeyBinding PauseResume = HotkeyBinding.PauseResumeDefault();

    public bool FirstRunCompleted { get; set; }
    /// <summary>Empty until the user picks a folder on first run.</summary>
    public string SaveFolderPath { get; set; } = string.Empty;
    /// <summary>Recording base name; {date} is yyyy-MM-dd and {time} HHmmss, the form the session store recognises.</summary>
    public string FileNameTemplate { get; set; } = TemplateFileNameFormatter.DefaultTemplate;
    public string Theme { get; set; } = nameof(AppTheme.Dark);
    /// <summary>Null until the user picks a language.</summary>
    public string? Language { get; set; }

    public bool StartStopHotkeyEnabled { get; set; } = StartStop.Enabled;
    public uint StartStopHotkeyModifiers { get; set; } = StartStop.Modifiers;
    public uint StartStopHotkeyVirtualKey { get; set; } = StartStop.VirtualKey;
    public bool PauseResumeHotkeyEnabled { get; set; } = PauseResume.Enabled;
    public uint PauseResumeHotkeyModifiers { get; set; } = PauseResume.Modifiers;
    public uint PauseResumeHotkeyVirtualKey { get; set; } = PauseResume.VirtualKey;

    public string SizeLimitLabel { get; set; } = Recording.SizeLimit.Label;
    public long? SizeLimitBytes { get; set; } = Recording.SizeLimit.MaxBytes;
    public string DurationLabel { get; set; } = Recording.TargetDuration.Label;
    public double? DurationSeconds { get; set; } = Recording.TargetDuration.Duration?.TotalSeconds;
    public bool AutoSplitEnabled { get; set; } = Recording.AutoSplit;
    public bool KeepOriginalRecording { get; set; } = Recording.KeepOriginalRecording;
    public string Resolution { get; set; } = Recording.Resolution.ToString();
    public string FrameRate { get; set; } = Recording.FrameRate.ToString();
    public string Quality { get; set; } = Recording.Quality.ToString();
    public int? ManualVideoBitrateKbps { get; set; }

    public string AudioMode { get; set; } = Recording.Audio.Mode.ToString();
    public string? AudioPlaybackDeviceId { get; set; }
    public string? AudioMicrophoneDeviceId { get; set; }
    public bool AudioMicrophoneMuted { get; set; }
    public bool AudioSystemMuted { get; set; }
    public double AudioSystemVolume { get; set; } = Recording.Audio.SystemAudioVolume;
    public double AudioMicrophoneVolume { get; set; } = Recording.Audio.MicrophoneVolume;

    /// <summary>"Display", "Application" or null when nothing was chosen yet.</summary>
    public string? PreferredCaptureKind { get; set; }
    public string? PreferredDisplayDeviceName { get; set; }
    public bool PreferredDisplayIsPrimary { get; set; }
    public string? PreferredWindowTitle { get; set; }
    public string? PreferredWindowProcessName { get; set; }

    // Learned size figures per audio layout (none, one track, mic + system): null until the first
    // recording measured them; the update counts weight the running averages.
    public double? LearnedOverheadBytesPerSample { get; set; }
    public int LearnedOverheadBytesPerSampleUpdates { get; set; }
    public double? LearnedOverheadBytesPerSampleWithAudio { get; set; }
    public int LearnedOverheadBytesPerSampleWithAudioUpdates { get; set; }
    public double? LearnedOverheadBytesPerSampleWithDualAudio { get; set; }
    public int LearnedOverheadBytesPerSampleWithDualAudioUpdates { get; set; }
    public double? LearnedMaxTickJumpBytes { get; set; }
    public double? LearnedMaxTickJumpBytesWithAudio { get; set; }
    public double? LearnedMaxTickJumpBytesWithDualAudio { get; set; }
    public double? LearnedMaxFinalizeGrowthBytes { get; set; }
    public double? LearnedMaxFinalizeGrowthBytesWithAudio { get; set; }
    public double? LearnedMaxFinalizeGrowthBytesWithDualAudio { get; set; }
}
