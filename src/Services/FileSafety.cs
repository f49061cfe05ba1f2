namespace ClipFit.App.Services;

/// <summary>
/// Makes text safe to use as a Windows file name: a window title can hold characters that
/// Windows refuses in a name.
/// </summary>
public static class FileSafety
{
    // Windows' set, written out so the rule is the same when the code runs off Windows.
    private static readonly char[] InvalidChars = "<>:\"/\\|?*".ToCharArray();

    public static string Sanitize(string name)
    {
        var chars = name.Select(c => c < 32 || InvalidChars.Contains(c) ? '_' : c).ToArray();
        // Windows drops trailing dots and spaces from a name, so they are cut here instead.
        var safe = new string(chars).Trim().TrimEnd('.', ' ');
        return safe.Length == 0 ? "ClipFit" : safe;
    }
}
