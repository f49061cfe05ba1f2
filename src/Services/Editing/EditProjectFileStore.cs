using System;
using System.IO;
using System.Text.Json;

namespace ClipFit.App.Services.Editing;

/// <summary>
/// Why a project file could not be opened. <see cref="ProjectLoadStatus.Success"/>
/// is the happy path.
/// </summary>
public enum ProjectLoadStatus
{
    Success,
    FileNotFound,
    Corrupt,
    UnsupportedVersion,
    Invalid,
}

/// <summary>
/// The outcome of reading a project file: either the parsed data or a failure status
/// plus a human-readable reason. The caller decides what to do with a failure.
/// </summary>
public sealed record ProjectLoadResult(
    ProjectLoadStatus Status,
    EditProjectFileData? Data,
    string? ErrorMessage)
{
    public static ProjectLoadResult Ok(EditProjectFileData data) =>
        new(ProjectLoadStatus.Success, data, null);

    public static ProjectLoadResult Fail(ProjectLoadStatus status, string message) =>
        new(status, null, message);
}

public static class EditProjectFileStore
{
    /// <summary>
    /// Bumped whenever <see cref="EditProjectFileData"/> gains or changes a field.
    /// <see cref="Load"/> only accepts formats at or below this value.
    /// </summary>
    public const int CurrentFormatVersion = 3;

    /// <summary>
    /// Compound extension recognised as a ClipFit project file. Project files sit
    /// next to the clip they belong to.
    /// </summary>
    public const string FileSuffix = ".clipfitproject.json";

    /// <summary>File pickers filter on a single extension: the last one of <see cref="FileSuffix"/>.</summary>
    public const string Extension = ".json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Writes to a sibling .tmp file and then moves it over the target, so an interrupted save
    /// never leaves a half-written project.
    /// </summary>
    public static void Save(string path, EditProjectFileData data)
    {
        data.FormatVersion = CurrentFormatVersion;
        // Mutates the caller's object: the version and timestamp are stamped onto data itself.
        data.SavedAtUtc = DateTime.UtcNow.ToString("O");

        string tempPath = path + ".tmp";
        string json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(tempPath, json);
        try
        {
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Removes the temp file when the move fails, then rethrows the original error.
            TryDeleteTemp(tempPath);
            throw;
        }
    }

    private static void TryDeleteTemp(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static ProjectLoadResult Load(string path)
    {
        if (!File.Exists(path))
            return ProjectLoadResult.Fail(ProjectLoadStatus.FileNotFound,
                "That project file no longer exists.");

        EditProjectFileData? data;
        try
        {
            string json = File.ReadAllText(path);
            // The options object is shared with Save, so naming stays the same in both directions.
            data = JsonSerializer.Deserialize<EditProjectFileData>(json, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diagnostics.Log($"Couldn't read project file '{path}': {ex.Message}");
            return ProjectLoadResult.Fail(ProjectLoadStatus.Corrupt,
                "This project file is corrupted and couldn't be read.");
        }

        // A JSON literal null deserializes without throwing, so it is treated as corrupt here.
        if (data is null)
            return ProjectLoadResult.Fail(ProjectLoadStatus.Corrupt,
                "This project file is corrupted and couldn't be read.");

        // Zero also covers a missing FormatVersion field, so a file without it is refused.
        if (data.FormatVersion <= 0 || data.FormatVersion > CurrentFormatVersion)
            return ProjectLoadResult.Fail(ProjectLoadStatus.UnsupportedVersion,
                $"This project file was saved by a newer version of ClipFit (format {data.FormatVersion}) and can't be opened here.");

        // A project must name a source and have at least one segment to be openable.
        if (string.IsNullOrWhiteSpace(data.SourcePath) || data.Segments.Count == 0)
            return ProjectLoadResult.Fail(ProjectLoadStatus.Invalid,
                "This project file is missing required information.");

        return ProjectLoadResult.Ok(data);
    }

    /// <summary>Sibling working folder for face preparation of a project's source, like its voiceovers folder.</summary>
    public static string ProjectFacePrepDirectory(string projectFilePath) => projectFilePath + ".faceprep";

    /// <summary>
    /// The project file path that sits next to a given source file (same folder,
    /// <see cref="FileSuffix"/>).
    /// </summary>
    public static string DefaultPathFor(string sourcePath)
    {
        string? directory = Path.GetDirectoryName(sourcePath);
        string nameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);
        // A source path with no directory yields a bare file name, which is relative to the
        // working directory.
        return Path.Combine(directory ?? string.Empty, nameWithoutExtension + FileSuffix);
    }
}
