/*
 * Switches the main window between the recorder page and a video editor that works on the shared
 * _editorSession and lives either embedded in EditorHost or in a separate pop-out window, never
 * both. Popping out detaches and drops the embedded view; the pop-out's Returned event builds a
 * fresh embedded view and shows it again. The nav buttons are restyled to mark the current page.
 * Two other handlers start a portable update and then close the window, and open the recordings
 * folder in Explorer.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using ClipFit.App.Controls;
using ClipFit.App.Models;
using ClipFit.App.Services;
using ClipFit.App.Services.Localization;
using ClipFit.App.Models.Editing;
using ClipFit.App.Views;
using Windows.ApplicationModel.Core;
using NAudioWaveFormat = NAudio.Wave.WaveFormat;
using UiColor = Microsoft.UI.Colors;

namespace ClipFit.App;

public sealed partial class MainWindow : Window
{
    void OnEditVideoClick(object sender, RoutedEventArgs e)
    {
        // Already popped out — just bring that window forward instead of touching the
        // embedded editor.
        if (_popoutWindow is not null)
        {
            _popoutWindow.Activate();
            return;
        }

        // Build the embedded editor on first use rather than at startup.
        if (_editorView is null)
        {
            _editorView = new ClipFit.App.Views.EditorView(_editorSession) { HostWindow = this };
            _editorView.PopOutRequested += OnEditorPopOutRequested;
            EditorHost.Children.Add(_editorView);
        }

        // Hiding the recorder and showing the editor host is repeated in OnEditorReturned, so both
        // paths leave the same page state.
        RecorderPage.Visibility = Visibility.Collapsed;
        EditorHost.Visibility = Visibility.Visible;
        SetActiveNav(EditorNavButton);

        Activate();
        // The main window is activated first so the editor's default control can take keyboard
        // focus.
        _editorView.FocusDefaultControl();
    }

    void SetActiveNav(Button active)
    {
        // Only these two buttons are restyled: the active one gets the accent style, and the other
        // loses it and gets a transparent background and secondary text brush.
        foreach (var button in new[] { RecorderNavButton, EditorNavButton })
        {
            if (button == active)
            {
                // The inactive colors are local values, which would override the accent style.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
                button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            }
            else
            {
                button.ClearValue(FrameworkElement.StyleProperty);
                button.Background = new SolidColorBrush(UiColor.Transparent);
                button.Foreground = AppBrush("ClipFitTextSecondaryBrush");
            }
        }
    }

    void OnEditorPopOutRequested(object? sender, EventArgs e)
    {
        if (_editorView is null) return;

        // Unhooking first means the discarded view can no longer raise pop-out requests into this
        // window.
        _editorView.PopOutRequested -= OnEditorPopOutRequested;

        EditorHost.Children.Remove(_editorView);
        _editorView.Detach();
        _editorView = null;

        _popoutWindow = new ClipFit.App.Views.EditorPopoutWindow(_editorSession);
        // An unrecognised or missing theme string falls back to the default Dark theme rather than
        // throwing.
        _popoutWindow.ApplyTheme(Enum.TryParse<AppTheme>(_appSettings.Theme, out var theme) ? theme : AppTheme.Dark);
        _popoutWindow.Returned += OnEditorReturned;
        _popoutWindow.Activate();
    }

    void OnEditorReturned(object? sender, EventArgs e)
    {
        // Returned is subscribed only while _popoutWindow is set, so it is non-null here.
        _popoutWindow!.Returned -= OnEditorReturned;
        _popoutWindow = null;

        // A new view is built rather than reusing the old one, which was detached and released
        // when popped out.
        _editorView = new ClipFit.App.Views.EditorView(_editorSession) { HostWindow = this };
        _editorView.PopOutRequested += OnEditorPopOutRequested;
        EditorHost.Children.Add(_editorView);

        RecorderPage.Visibility = Visibility.Collapsed;
        EditorHost.Visibility = Visibility.Visible;
        SetActiveNav(EditorNavButton);

        Activate();
    }

    async void OnSupportUsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await UpdateChecker.BeginPortableUpdateAsync();
            // Closing is queued only after the update has started; if it throws, the window stays
            // open.
            DispatcherQueue.TryEnqueue(Close);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("SupportUsUpdate", ex);
            DispatcherQueue.TryEnqueue(() => StatusText.Text = $"Update failed: {ex.Message}");
        }
    }

    void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        var folder = _appSettings.SaveFolderPath;
        // A null, empty or missing folder shows a localized message and starts no process.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            StatusText.Text = Loc.T("Recorder.LastAction.NoValidRecordingsFolder");
            return;
        }
        try
        {
            // Quoting the path keeps folders with spaces as a single Explorer argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folder}\""
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            StatusText.Text = $"Couldn't open the folder: {ex.Message}";
        }
    }
}
