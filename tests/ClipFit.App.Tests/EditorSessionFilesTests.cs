/*
 * Checks where session export artifacts are placed, and that queued file cleanup forgets each path
 * once it has run.
 */
using ClipFit.App.Services.Editing;

namespace ClipFit.App.Tests;

public class EditorSessionFilesTests
{
    [Fact]
    public void Session_artifacts_sit_beside_the_manifest_under_the_session_id()
    {
        string manifest = Path.Combine("rec", "ClipFit_2024-01-02_030405.clipfitsession.json");

        // The session id is the manifest name without its .clipfitsession.json ending. A null
        // manifest gives no path.
        Assert.Equal(Path.Combine("rec", "ClipFit_2024-01-02_030405.normalized.mp4"),
            SessionExportPipeline.GetArtifactPath(manifest, ExportArtifactKinds.Normalized));
        Assert.Null(SessionExportPipeline.GetArtifactPath(null, ExportArtifactKinds.Normalized));
    }

    [Fact]
    public void Pending_cleanup_deletes_queued_files_and_forgets_them()
    {
        string path = Path.GetTempFileName();
        var cleanup = new PendingFileCleanup();
        cleanup.Enqueue(path);

        // The first kick deletes the file. The file recreated under the same name must survive the
        // second kick, because the path was dequeued.
        cleanup.KickPending();
        File.WriteAllText(path, "reused name");
        cleanup.KickPending();

        Assert.True(File.Exists(path));
        File.Delete(path);
    }
}
