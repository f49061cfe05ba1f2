namespace ClipFit.App.Models;

/// <summary>SizeLimited stops or splits at the byte limit; Continuous has no limit.</summary>
public enum SizeLimitMode
{
    SizeLimited,
    Continuous
}
