/*
 * Declares the main window's state as fields of a sealed partial class deriving from Window:
 * readonly handles and a timer, nullable service, selection and session references that start as
 * null, bool flags that start false, and constants.
 */
using ClipFit.App.Models.Recording;
using ClipFit.App.Services.Audio;
using ClipFit.App.Services.Hotkeys;
using ClipFit.App.Services.Recording;
using ClipFit.App.Services.Settings;
using ClipFit.App.Views;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Graphics.Capture;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Media.Playback;
using Windows.UI;
using Path = System.IO.Path;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace ClipFit.App
{
    /// <summary>
    /// Main window for ClipFit — contains the recorder page and editor host.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Readonly, so it can be set only in an initializer or constructor and cannot be swapped
        /// later; the same holds for the window handle, timer and app window.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue;
        private readonly nint _hwnd;
        private GlobalHotkeyService? _hotkeyService;
        private AudioDeviceChangeNotifier? _audioDeviceChangeNotifier;
        /// <summary>
        /// The two hotkey ids, 1 and 2, are distinct constants, so each registration can be told
        /// apart by its id.
        /// </summary>
        private const int StartStopHotkeyId = 1;
        private const int PauseResumeHotkeyId = 2;
        private GraphicsCaptureItem? _selectedItem;
        /// <summary>
        /// Being nint? lets null mean no handle chosen, kept apart from a zero handle value.
        /// </summary>
        private nint? _selectedWindowHandle;
        private string? _selectedProcessName;
        private RecordingSession? _activeSession;
        private EditorView? _editorView;
        private EditorPopoutWindow? _popoutWindow;
        private readonly DispatcherTimer _lastRecordingTimer;
        private bool _suppressLastRecordingSeekEvent;
        private bool _lastRecordingEnded;
        private string? _lastRecordingPath;
        private RecordingSessionInfo? _lastRecordingSession;
        private RecordingSessionInfo? _dashboardRecentSession;
        private RecorderVisualState _currentRecorderVisualState;
        /// <summary>
        /// Defaults to 0 until assigned.
        /// </summary>
        private int _selectedLastRecordingPartIndex;
        private readonly AppWindow _appWindow;
        private bool _closeApproved;
        private bool _closeConfirmationInProgress;
        private Storyboard? _ringPulseStoryboard;
        /// <summary>
        /// With a center of 160 and a radius of 136, a point on the ring stays 24 units from both 0
        /// and 320 along each axis.
        /// </summary>
        private const double RingCenter = 160;
        private const double RingRadius = 136;
        private bool _didFirstRunCheck;

        // Follow-default is represented by an empty string id.
        private const string FollowDefaultDeviceId = "";
        private string? _pendingAudioDefaultNotice;
        /// <summary>
        /// The token source and the task are both nullable and start as null until they are
        /// assigned.
        /// </summary>
        private System.Threading.CancellationTokenSource? _splitCts;
        private System.Threading.Tasks.Task? _splitTask;
        private bool _splitBusyDialogOpen;
        private bool _suppressPartSelectorEvent;
        private bool _editorSourceDialogOpen;
    }
}
