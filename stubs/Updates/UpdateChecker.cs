// Stand-in for the update server, which is not part of this code: contacts nothing, reports no update.
namespace ClipFit.App.Services;

/// <summary>
/// Stand-in for the portable build's updater. The update server is not part of this code, and no
/// address is known for it, so this contacts nothing and always reports that no update is available.
/// </summary>
public static class UpdateChecker
{
    public static Task BeginPortableUpdateAsync() =>
        Task.FromException(new InvalidOperationException("No update is available."));
}
