/*
 * Checks the recording plan from BitrateCalculator and the export plan from
 * ExportBitrateCalculator. TenMbOverOneMinute sets a 10 MB custom limit, a one-minute target and
 * system audio, and each test changes one thing from there.
 */
using ClipFit.App.Models;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Encoding;

namespace ClipFit.App.Tests;

public class SizeLimitPlanTests
{
    private static RecordingSettings TenMbOverOneMinute() => new()
    {
        SizeLimit = SizeLimitOption.Custom(10_000_000),
        TargetDuration = DurationOption.Min1,
        Audio = new AudioSettings { Mode = AudioMode.SystemAudio },
    };

    [Fact]
    public void Recording_plan_stops_safely_under_the_limit_and_fills_the_duration()
    {
        var plan = BitrateCalculator.Plan(TenMbOverOneMinute(), includeAudio: true, 1280, 720, learnedOverheadBytes: null);

        // The safe stop sits between half the limit and one byte under it, and the reserve is
        // exactly the rest of the limit.
        Assert.InRange(plan.SafeStopBytes, 5_000_000, 10_000_000 - 1);
        Assert.Equal(10_000_000 - plan.SafeStopBytes, plan.ReserveBytes);
        // The bitrate spends the safe-stop budget over the minute: bytes at that rate fit it.
        long bytesAtRate = (long)((plan.VideoBitrateBps + plan.AudioBitrateBps) * 60.0 / 8);
        Assert.True(bytesAtRate <= plan.SafeStopBytes, $"{bytesAtRate} > {plan.SafeStopBytes}");
        // With the budget spread over the 60 s target, the estimate must land within a second of
        // it.
        Assert.True(plan.EstimatedDuration >= TimeSpan.FromSeconds(59));
    }

    [Fact]
    public void Manual_bitrate_wins_over_the_size_budget()
    {
        var settings = TenMbOverOneMinute();
        // At 12 Mbit/s, 10,000,000 bytes fill in about 10,000,000 * 8 / 12,000,000 = 6.7 s, hence
        // the under-10 s estimate. A chosen rate raises no quality warning.
        settings.ManualVideoBitrateBps = 12_000_000;

        var plan = BitrateCalculator.Plan(settings, includeAudio: true, 1280, 720, learnedOverheadBytes: null);

        Assert.Equal(12_000_000, plan.VideoBitrateBps);
        Assert.Null(plan.QualityWarning);
        Assert.True(plan.EstimatedDuration < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Without_a_limit_the_plan_never_stops_for_size()
    {
        var settings = TenMbOverOneMinute();
        settings.SizeLimit = SizeLimitOption.Unlimited;

        var plan = BitrateCalculator.Plan(settings, includeAudio: false, 1920, 1080, learnedOverheadBytes: null);

        // long.MaxValue is the never-stop value. With includeAudio false the audio rate is zero
        // even though the settings ask for system audio.
        Assert.Equal(long.MaxValue, plan.SafeStopBytes);
        Assert.Null(plan.EstimatedDuration);
        Assert.Equal(0, plan.AudioBitrateBps);
    }

    [Fact]
    public void Export_plan_fits_a_size_limit_and_warns_when_the_budget_is_too_thin()
    {
        var fit = ExportBitrateCalculator.Plan(TimeSpan.FromSeconds(60), 1280, 720, 30, QualityMode.Balanced, includeAudio: true, maxBytes: 10_000_000);
        Assert.True(fit.EstimatedBytes <= 10_000_000, $"{fit.EstimatedBytes}");
        Assert.Null(fit.QualityWarning);

        // Ten minutes in 2 MB allows about 2,000,000 * 8 / 600 = 26,667 bit/s in total. The test
        // expects the video rate to sit at 300,000 bit/s anyway, with a warning.
        var thin = ExportBitrateCalculator.Plan(TimeSpan.FromMinutes(10), 1920, 1080, 60, QualityMode.High, includeAudio: true, maxBytes: 2_000_000);
        Assert.Equal(300_000, thin.VideoBitrateBps);
        Assert.NotNull(thin.QualityWarning);
    }
}
