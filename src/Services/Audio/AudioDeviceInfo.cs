namespace ClipFit.App.Services.Audio;

/// <summary>
/// A capture or playback endpoint Windows knows about, by its session-stable endpoint id.
/// </summary>
public sealed record AudioDeviceInfo(string Id, string Name)
{
    /// <summary>
    /// Used as display text in pickers; two endpoints with the same Name still differ by Id.
    /// </summary>
    public override string ToString() => Name;
}
