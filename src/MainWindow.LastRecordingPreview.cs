/*
 * Fills the last-recording preview panel for a finished session and shows it. The first part found
 * on disk becomes the current path. A single file loads straight into the shared player; several
 * parts are stitched into one MediaComposition preview, and the start offset of each part in that
 * joined timeline is recorded. Load failures appear in the panel's status text instead of
 * propagating. Play state, seek slider and position text are then reset to zero, and the details
 * helper also updates the dashboard's recent-recording card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using ClipFit.App.Models.Recording;
using ClipFit.App.Services;
using ClipFit.App.Services.Editing;
using ClipFit.App.Services.Localization;
using ClipFit.App.Services.Recording;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Vortice.Mathematics;
using Windows.Storage.Pickers;
using WinTimer = System.Timers.Timer;
using Windows.Media.Playback;
using Windows.Media.Editing;
using Windows.Storage;
using MediaCore = Windows.Media.Core;
using WinTimeSpan = global::System.TimeSpan;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    internal enum RecorderVisualState
    {
        Idle,
        Recording,
        Paused,
        Completed
    }

    private async Task PopulateLastRecordingPanelAsync(RecordingSessionInfo session)
    {
        // Kept only for sessions with several parts or missing parts; a single complete recording
        // leaves this null.
        _lastRecordingSession = session.IsMultiPart || session.HasMissingParts ? session : null;
        var existingParts = session.ExistingPartsInOrder;
        UpdatePartSelectorCombo(session);
        _selectedLastRecordingPartIndex = 0;
        // Falls back to the first declared part when none exist on disk, so this assumes Parts is
        // non-empty.
        _lastRecordingPath = (existingParts.Count > 0 ? existingParts[0] : session.Parts[0]).FullPath;
        ShowLastRecordingDetails(session);
        LastRecordingActionStatusText.Text = string.Empty;

        _lastRecordingPlayer.Pause();

        // Reset to a single zero offset first, so a single-file or failed load never keeps offsets
        // from an earlier session.
        _lastRecordingPartVirtualStarts = new List<TimeSpan> { TimeSpan.Zero };

        try
        {
            if (existingParts.Count <= 1)
            {
                // With no existing parts this tries the first declared part's path; a failure here
                // is reported as no parts found.
                var mediaFilePath = existingParts.Count == 1 ? existingParts[0].FullPath : _lastRecordingPath!;
                _lastRecordingPlayer.Source = MediaCore.MediaSource.CreateFromUri(new Uri(mediaFilePath));
            }
            else
            {
                // The whole preview stream is generated at the first part's probed width and
                // height.
                var probe = VideoProbe.Probe(existingParts[0].FullPath);
                var composition = new MediaComposition();
                var virtualStarts = new List<TimeSpan>();
                TimeSpan accumulated = TimeSpan.Zero;
                foreach (var part in existingParts)
                {
                    // Each start is the sum of recorded durations before it, e.g. parts of 60 s
                    // and 45 s start at 0 s and 60 s.
                    virtualStarts.Add(accumulated);
                    var file = await StorageFile.GetFileFromPathAsync(part.FullPath);
                    var clip = await MediaClip.CreateFromFileAsync(file);
                    composition.Clips.Add(clip);
                    accumulated += part.Duration;
                }

                // Assigned only after every clip loads, so a failure partway leaves the single
                // zero offset in place.
                _lastRecordingPartVirtualStarts = virtualStarts;
                var streamSource = composition.GeneratePreviewMediaStreamSource(probe.Width, probe.Height);
                _lastRecordingPlayer.Source = MediaCore.MediaSource.CreateFromMediaStreamSource(streamSource);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or UriFormatException or COMException or SharpGen.Runtime.SharpGenException or IOException)
        {
            // Only the listed exception types are handled; any other exception propagates out of
            // this async method.
            LastRecordingActionStatusText.Text = existingParts.Count == 0
                ? Loc.T("Recorder.LastAction.NoPartsCouldBeFound")
                : Loc.TF("Recorder.LastAction.CouldNotLoadPreviewFormat", ex.Message);
        }

        LastRecordingPlayPauseButton.Content = Loc.T("Recorder.Completed.Play");
        _lastRecordingEnded = false;

        // The flag is raised around this programmatic reset so slider value-change handling can
        // tell it apart from a user seek.
        _suppressLastRecordingSeekEvent = true;
        LastRecordingSeekSlider.Value = 0;
        _suppressLastRecordingSeekEvent = false;
        LastRecordingPositionText.Text = SessionPlaybackStatusText(TimeSpan.Zero, session.TotalDuration, MediaPlaybackState.None);

        LastRecordingPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The panel's name and details lines for a session, and the dashboard's recent card, which
    /// View recent reopens.
    /// </summary>
    private void ShowLastRecordingDetails(RecordingSessionInfo session)
    {
        // Stored before the refresh so the dashboard's recent card shows this session.
        _dashboardRecentSession = session;
        RefreshDashboardRecentRecording();
        var existingParts = session.ExistingPartsInOrder;
        LastRecordingNameText.Text = session.IsMultiPart
            ? $"{session.SessionId} — {existingParts.Count} part{(existingParts.Count == 1 ? "" : "s")}"
            : Path.GetFileName(_lastRecordingPath);

        // E.g. parts 2 and 5 missing gives " — 2 parts missing (Part 002, Part 005)".
        var missingSuffix = session.HasMissingParts
            ? $" — {session.MissingPartNumbers.Count} part{(session.MissingPartNumbers.Count == 1 ? "" : "s")} missing (Part {string.Join(", Part ", session.MissingPartNumbers.Select(n => n.ToString("000")))})"
            : string.Empty;
        // Sizes use decimal megabytes, e.g. 2,500,000 bytes shows as 2.5 MB.
        LastRecordingMetaText.Text = session.IsMultiPart
            ? $"Total duration {FormatRecorderTime(session.TotalDuration)} — {session.TotalBytes / 1_000_000.0:0.0} MB across {existingParts.Count} parts — Verified{missingSuffix}"
            : $"Duration {FormatRecorderTime(session.TotalDuration)} — {session.TotalBytes / 1_000_000.0:0.0} MB — Verified{missingSuffix}";
    }
}
