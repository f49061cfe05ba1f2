using System;

namespace ClipFit.App.Models.Editing;

/// <summary>
/// One contiguous chunk of a single source file, placed at a position on the
/// merged (virtual) timeline. A source file with no splits is represented as a
/// single part covering the whole file.
/// </summary>
public sealed record SourcePart(
    string   Path,
    TimeSpan VirtualStart,
    TimeSpan Duration)
{
    /// <summary>
    /// End is exclusive: a part at 00:10 lasting 5 s ends at 00:15, where the next adjacent part
    /// begins.
    /// </summary>
    public TimeSpan VirtualEnd => VirtualStart + Duration;
}
