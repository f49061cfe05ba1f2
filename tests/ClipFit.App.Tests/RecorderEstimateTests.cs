/*
 * Checks two recorder-side helpers. The preflight estimate must equal a full bitrate plan made for
 * the resolution's own bounding box, and it carries an estimated duration only while a size limit
 * applies. The classifier maps a process name to a quality profile.
 */
using ClipFit.App.Models;
using ClipFit.App.Services.Encoding;
using ClipFit.App.Services.Recording;

namespace ClipFit.App.Tests;

public class RecorderEstimateTests
{
    [Fact]
    public void Preflight_plans_for_the_resolutions_bounding_box_and_estimates_only_under_a_size_limit()
    {
        var settings = new RecordingSettings { Resolution = VideoResolution.P720, SizeLimit = SizeLimitOption.Mb25 };

        var preflight = BitrateCalculator.EstimatePreflight(settings, true, null);
        // P720's box is 1280x720, so preflight with no learned overhead must compare equal to Plan
        // called with exactly those dimensions.
        Assert.Equal(BitrateCalculator.Plan(settings, true, 1280, 720, null), preflight);
        Assert.NotNull(preflight.EstimatedDuration);

        // The same settings object is reused, so dropping the limit is the only change that makes
        // the duration disappear.
        settings.SizeLimit = SizeLimitOption.Unlimited;
        Assert.Null(BitrateCalculator.EstimatePreflight(settings, true, null).EstimatedDuration);
        Assert.Equal(SizeLimitMode.Continuous, settings.SizeLimit.Mode);
    }

    [Fact]
    public void Smart_quality_profile_comes_from_the_process_name_without_exe_or_case()
    {
        // The ".EXE" suffix and its upper case are ignored, and a null name gives Unknown rather
        // than an exception.
        Assert.Equal(AppQualityProfile.Creative3D, AppQualityClassifier.Classify("Blender.EXE"));
        Assert.Equal(AppQualityProfile.Productivity, AppQualityClassifier.Classify("code"));
        Assert.Equal(AppQualityProfile.Unknown, AppQualityClassifier.Classify(null));
    }
}
