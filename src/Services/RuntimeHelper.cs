using System.Runtime.InteropServices;

namespace ClipFit.App.Services;

/// <summary>Facts about how this process was installed and started.</summary>
public static class RuntimeHelper
{
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>True when the app runs with a package identity (an MSIX install); ClipFit normally runs unpackaged.</summary>
    public static bool IsPackagedMsix { get; } = DetectPackageIdentity();

    private static bool DetectPackageIdentity()
    {
        try
        {
            uint length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Off Windows (tests) there is no package model at all.
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
}
