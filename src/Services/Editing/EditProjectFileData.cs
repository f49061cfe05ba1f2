/*
 * Plain settable types that mirror a saved edit project: a root object with the source path, an
 * optional multi-part source list, kept time segments, annotations, per-track audio settings,
 * voiceover takes, a format version and a save stamp. Every type has only auto-properties with
 * defaults, so a serializer can create each one empty and fill in whichever keys the file holds.
 */
using System.Collections.Generic;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// The on-disk JSON description of an in-progress edit project (source path, cut list,
/// annotations) so a project can be re-opened with the same cuts and overlays.
/// </summary>
public sealed class EditProjectFileData
{
    /// <summary>
    /// Save overwrites this with EditProjectFileStore.CurrentFormatVersion, and Load rejects zero,
    /// negatives and anything above it.
    /// </summary>
    public int FormatVersion { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike Segments and Annotations, so a file without this key gives null rather than
    /// an empty list and readers must check.
    /// </summary>
    public List<ProjectSourcePartData>? SourceParts { get; set; }

    /// <summary>
    /// Load reports Invalid when this list is empty.
    /// </summary>
    public List<ProjectSegmentData> Segments { get; set; } = new();

    public List<ProjectAnnotationData> Annotations { get; set; } = new();

    public List<ProjectAudioTrackData>? AudioTracks { get; set; }

    public List<ProjectVoiceoverTakeData>? VoiceoverTakes { get; set; }

    /// <summary>
    /// Save writes a round-trip ("O") UTC timestamp string here.
    /// </summary>
    public string? SavedAtUtc { get; set; }
}

public sealed class ProjectVoiceoverTakeData
{
    public string Id { get; set; } = string.Empty;

    public string AssetFileName { get; set; } = string.Empty;

    public double StartOffsetSeconds { get; set; }

    public double AssetStartSeconds { get; set; }

    public double AssetDurationSeconds { get; set; }

    /// <summary>
    /// Stays 1.0 when the file has no Volume key, because the initializer runs before
    /// deserialization fills properties.
    /// </summary>
    public double Volume { get; set; } = 1.0;

    public bool Muted { get; set; }
}

public sealed class ProjectAudioTrackData
{
    public int TrackIndex { get; set; }

    public double Volume { get; set; } = 1.0;

    public bool Muted { get; set; }
}

public sealed class ProjectSourcePartData
{
    public double VirtualStartSeconds { get; set; }

    public double DurationSeconds { get; set; }

    public string Path { get; set; } = string.Empty;
}

public sealed class ProjectSegmentData
{
    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }
}

public sealed class ProjectAnnotationPointData
{
    public double X { get; set; }

    public double Y { get; set; }
}

public sealed class ProjectAnnotationData
{
    public string Type { get; set; } = string.Empty;

    public List<ProjectAnnotationPointData> Points { get; set; } = new();

    public string ColorHex { get; set; } = string.Empty;

    public string? Text { get; set; }

    public double ThicknessFraction { get; set; }

    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }
}
