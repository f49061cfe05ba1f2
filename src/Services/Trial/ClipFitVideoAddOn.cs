namespace ClipFit.App.Services.Trial;

/// <summary>
/// The "ClipFit Video" Store add-on, which lifts the free session limit on window recordings.
/// Ownership comes from the Store licence (<see cref="StoreLicenseStandIn"/>).
/// </summary>
public static class ClipFitVideoAddOnPackageManager
{
    public const string StoreId = "ClipFitVideo";

    public static bool IsOwned => StoreLicenseStandIn.IsAddOnOwned(StoreId);

    /// <summary>A recording runs as a trial of the add-on, under the free limit, unless the add-on is owned.</summary>
    public static bool CanOfferTrial() => !IsOwned;
}

/// <summary>How long one recording may run, with and without the add-on.</summary>
public static class ClipFitVideoAddOnLimits
{
    public static readonly TimeSpan FreeSessionMaximum = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan FullSessionMaximum = TimeSpan.FromHours(4);

    /// <summary>The longest continuous recording allowed: the free limit while a trial is reserved.</summary>
    public static TimeSpan ContinuousMaximum(bool reserveVideoAddOnTrial) =>
        reserveVideoAddOnTrial ? FreeSessionMaximum : FullSessionMaximum;
}
