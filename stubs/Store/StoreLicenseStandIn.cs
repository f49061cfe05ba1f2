// Stand-in for the Microsoft Store licence query, which an unpackaged build cannot make: always "not owned".
namespace ClipFit.App.Services.Trial;

/// <summary>
/// Stand-in for the Microsoft Store licence query (which add-ons the user owns). ClipFit runs
/// unpackaged, with no Store identity to ask with, so the answer is always "not owned" and the
/// free limits apply. There is no key, setting or date that changes the answer; only a test's own
/// call can.
/// </summary>
public static class StoreLicenseStandIn
{
    internal static bool OwnedForTest { get; set; }

    public static bool IsAddOnOwned(string storeId) => OwnedForTest;
}
