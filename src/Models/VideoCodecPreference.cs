namespace ClipFit.App.Models;

/// <summary>H264 is the default: every Windows PC has an encoder for it.</summary>
public enum VideoCodecPreference
{
    H264,
    Hevc,
    Av1
}
