/*
 * Checks the free-tier limits while StoreLicenseStandIn reports the add-on as not owned, then how
 * the copy gate behaves once the test marks it owned.
 */
using ClipFit.App.Services.Trial;

namespace ClipFit.App.Tests;

// One class: the tests share the store stand-in's answer, so they must not run in parallel.
public class AddOnAndTrialGateTests
{
    [Fact]
    public void Without_the_add_on_a_window_recording_is_a_trial_under_the_free_limit()
    {
        Assert.False(ClipFitVideoAddOnPackageManager.IsOwned);
        Assert.True(ClipFitVideoAddOnPackageManager.CanOfferTrial());
        // With no add-on, the true case of ContinuousMaximum is capped at the free session
        // maximum, while the false case allows more.
        Assert.Equal(ClipFitVideoAddOnLimits.FreeSessionMaximum, ClipFitVideoAddOnLimits.ContinuousMaximum(true));
        Assert.True(ClipFitVideoAddOnLimits.FreeSessionMaximum < ClipFitVideoAddOnLimits.ContinuousMaximum(false));
    }

    [Fact]
    public async Task Copy_runs_only_for_an_owner_in_a_packaged_install_with_the_dialog_available()
    {
        var copies = 0;
        Assert.False(await TrialCopyGate.ConfirmOrApplyAsync(true, true, () => copies++));

        StoreLicenseStandIn.OwnedForTest = true;
        try
        {
            // Owned, but with either flag false, the gate refuses and never calls the copy action,
            // so the count stays zero until both flags are true.
            Assert.False(await TrialCopyGate.ConfirmOrApplyAsync(false, true, () => copies++));
            Assert.False(await TrialCopyGate.ConfirmOrApplyAsync(true, false, () => copies++));
            Assert.Equal(0, copies);
            Assert.True(await TrialCopyGate.ConfirmOrApplyAsync(true, true, () => copies++));
            Assert.Equal(1, copies);
        }
        finally
        {
            StoreLicenseStandIn.OwnedForTest = false;
        }
    }
}
