using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Recording;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Storage;

namespace ClipFit.App.Services.Recorder;

/// <summary>The part of the source an export keeps, on the full source timeline.</summary>
public sealed record EditorCutRange(TimeSpan Start, TimeSpan End, TimeSpan FullDuration)
{
    public bool IsEdited => Start > TimeSpan.Zero || End < FullDuration;
    public TimeSpan EffectiveDuration => End - Start;
}

/// <summary>
/// The in-window trim editor's preview: plays a recording (several parts back to back) and holds
/// the cut range and volume the export applies. Times are on the full source timeline.
/// </summary>
public sealed class EditorTrimPreview
{
    public MediaPlayer Player { get; } = new();
    public RecordingSessionInfo? Session { get; private set; }
    public string? LoadedSessionKey { get; private set; }
    public TimeSpan FullDuration { get; private set; }
    public TimeSpan Duration => FullDuration;
    public TimeSpan Position => Player.PlaybackSession.Position;
    public TimeSpan CutStart { get; private set; }
    public TimeSpan CutEnd { get; private set; }
    public EditorCutRange EffectiveCutRange => new(CutStart, CutEnd, FullDuration);
    public double VolumePercent { get; private set; } = 100;
    public bool IsMuted { get; private set; }

    public async Task SetSessionAsync(RecordingSessionInfo session)
    {
        var parts = session.ExistingPartsInOrder;
        if (parts.Count <= 1)
        {
            await SetSingleFileAsync(parts.Count == 1 ? parts[0].FullPath : session.PrimaryFullPath);
            Session = session;
            return;
        }
        // The parts play as one timeline, at the first part's size.
        var probe = VideoProbe.Probe(parts[0].FullPath);
        var composition = new MediaComposition();
        foreach (var part in parts)
            composition.Clips.Add(await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(part.FullPath)));
        Player.Source = MediaSource.CreateFromMediaStreamSource(composition.GeneratePreviewMediaStreamSource(probe.Width, probe.Height));
        Load(session, session.SessionId, session.TotalDuration);
    }

    public Task SetSingleFileAsync(string path)
    {
        var duration = VideoProbe.Probe(path).Duration;
        Player.Source = MediaSource.CreateFromUri(new Uri(path));
        Load(new RecordingSessionInfo
        {
            SessionId = RecordingSessionManifestStore.SessionIdFor(path),
            FolderPath = Path.GetDirectoryName(path) ?? ".",
            OriginalFullPath = path,
            Parts = [],
        }, path, duration);
        return Task.CompletedTask;
    }

    private void Load(RecordingSessionInfo session, string key, TimeSpan duration)
    {
        Session = session;
        LoadedSessionKey = key;
        FullDuration = duration;
        ResetCutRange();
    }

    public Task TogglePreviewAsync()
    {
        if (Player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) Player.Pause();
        else Player.Play();
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        Player.Pause();
        return Task.CompletedTask;
    }

    public void Seek(TimeSpan position) => Player.PlaybackSession.Position = position < TimeSpan.Zero ? TimeSpan.Zero : position > FullDuration ? FullDuration : position;

    /// <summary>The ends may come in either order; the earlier one is the start.</summary>
    public void SetCutRange(TimeSpan start, TimeSpan end)
    {
        CutStart = start <= end ? start : end;
        CutEnd = start <= end ? end : start;
    }

    public void ResetCutRange() => SetCutRange(TimeSpan.Zero, FullDuration);

    /// <summary>Sets the export's volume; the preview plays at it too unless exportOnly is set.</summary>
    public void SetVolumeMetadata(double percent, bool muted, bool exportOnly)
    {
        VolumePercent = percent;
        IsMuted = muted;
        if (exportOnly) return;
        Player.Volume = Math.Clamp(percent / 100, 0, 1);
        Player.IsMuted = muted;
    }
}
