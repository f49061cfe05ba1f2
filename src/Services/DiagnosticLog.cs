namespace ClipFit.App.Services;

/// <summary>Error lines for the diagnostic log, tagged with where they happened.</summary>
public static class DiagnosticLog
{
    public static void Error(string area, Exception ex) => Diagnostics.Log($"[{area}] {ex.Message}", ex);
}
