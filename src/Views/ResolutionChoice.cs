namespace ClipFit.App.Views;

/// <summary>
/// Output resolution option with an optional bounding box.
/// </summary>
public sealed record ResolutionChoice(string Label, (int Width, int Height)? BoundingBox)
{
    // Override ToString so the ComboBox shows Label instead of the record type name.
    public override string ToString() => Label;
}
