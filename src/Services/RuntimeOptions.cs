namespace ClipFit.App.Services;

/// <summary>
/// Options for this run, from the command line: "--diagnostics" turns on timing capture and
/// diagnostic logging for a bug report.
/// </summary>
public static class RuntimeOptions
{
    public static bool DiagnosticCaptureEnabled { get; } = Environment.GetCommandLineArgs().Contains("--diagnostics");

    public static bool DiagnosticLogging => DiagnosticCaptureEnabled;

    /// <summary>What taking the diagnostic lock adds to a measured section; it is not counted against the section.</summary>
    public const double DiagnosticLockCostMicroseconds = 20;
}
