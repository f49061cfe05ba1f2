using System.Diagnostics;

namespace ClipFit.App.Services;

public enum AppPerformanceCategory
{
    Timing,
    Rendering
}

/// <summary>Logs UI work that takes longer than it should, so a sluggish recorder can be diagnosed.</summary>
public static class AppPerformanceDiagnostics
{
    /// <summary>
    /// Times the section up to Dispose and logs it when it ran past <paramref name="thresholdMs"/>;
    /// the diagnostic lock's own cost is taken off first.
    /// </summary>
    public static IDisposable Measure(string name, double thresholdMs, double lockCostMicroseconds) =>
        new Section(name, thresholdMs, lockCostMicroseconds);

    /// <summary>Logs a measured duration past its threshold, when capture or logging is on.</summary>
    public static void Duration(AppPerformanceCategory category, string name, TimeSpan duration, double thresholdMs, bool capture, bool logging)
    {
        if ((capture || logging) && duration.TotalMilliseconds > thresholdMs)
            Diagnostics.Log($"[{category}] {name}: {duration.TotalMilliseconds:0.0} ms (threshold {thresholdMs} ms)");
    }

    private sealed class Section(string name, double thresholdMs, double lockCostMicroseconds) : IDisposable
    {
        private readonly long _start = Stopwatch.GetTimestamp();

        public void Dispose()
        {
            var ms = Stopwatch.GetElapsedTime(_start).TotalMilliseconds - lockCostMicroseconds / 1000;
            if (ms > thresholdMs) Diagnostics.Log($"[{AppPerformanceCategory.Timing}] {name}: {ms:0.00} ms (threshold {thresholdMs} ms)");
        }
    }
}
