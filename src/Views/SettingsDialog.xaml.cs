/*
 * Settings dialog that lets the user edit two global shortcuts, pick a theme and a language, and
 * ask to change the save folder. Shortcut edits go to working HotkeyBinding objects obtained
 * through Clone(). The Change buttons open a capture panel that suspends both global hotkeys and
 * reads key presses through OnListeningKeyDown, which validates each combination. On save, the
 * capture panel writes the combination into the working binding and re-registers the enabled
 * hotkeys. Theme and language choices reach the caller at once through the constructor's
 * callbacks, while shortcut results are read from ResultStartStop and ResultPauseResume.
 * Initializing flags keep programmatic combo box selections from raising those callbacks.
 */
using ClipFit.App.Models;
using ClipFit.App.Services.Hotkeys;
using ClipFit.App.Services.Localization;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;

namespace ClipFit.App.Views
{
    public sealed partial class SettingsDialog : ContentDialog
    {
        /// <summary>
        /// Ids handed to the hotkey service; the same id is used to unregister a binding while
        /// capturing and to register it again afterwards.
        /// </summary>
        private const int StartStopHotkeyId = 1;
        private const int PauseResumeHotkeyId = 2;

        private readonly GlobalHotkeyService _hotkeyService;
        private readonly HotkeyBinding _workingStartStop;
        private readonly HotkeyBinding _workingPauseResume;
        private readonly Action<AppTheme> _onThemeChanged;
        private readonly Action<string> _onLanguageChanged;

        // State for an in-dialog "press your preferred shortcut" capture panel.
        private string? _listeningTarget;       // null when not listening, "StartStop" or "PauseResume"
        /// <summary>
        /// Last combination seen in the capture panel; BeginListening zeroes these and
        /// OnListeningSaveClick copies them into the target binding.
        /// </summary>
        private uint _listeningModifiers;
        private uint _listeningVirtualKey;
        /// <summary>
        /// True between BeginListening and EndListeningAndRestoreHotkeys; it keeps a second Change
        /// click from unregistering again and lets the restore run once per suspension, so the
        /// Closed failsafe does nothing after a normal save or cancel.
        /// </summary>
        private bool _hotkeysSuspendedForListening;

        /// <summary>
        /// Set while code changes a combo box selection so the SelectionChanged handlers return
        /// early instead of calling the theme or language callbacks.
        /// </summary>
        private bool _themeComboInitializing;
        private bool _languageComboInitializing;

        public HotkeyBinding ResultStartStop { get; private set; }
        public HotkeyBinding ResultPauseResume { get; private set; }
        /// <summary>
        /// Set by the change-folder button just before the dialog hides, so the caller can tell
        /// that close apart from Save or Close.
        /// </summary>
        public bool ChangeFolderRequested { get; private set; }

        private readonly string _saveFolderPath;

        public SettingsDialog(
            HotkeyBinding startStop,
            HotkeyBinding pauseResume,
            string saveFolderPath,
            GlobalHotkeyService hotkeyService,
            AppTheme currentTheme,
            Action<AppTheme> onThemeChanged,
            string currentLanguageTag,
            Action<string> onLanguageChanged)
        {
            InitializeComponent();

            _hotkeyService = hotkeyService;
            _onThemeChanged = onThemeChanged;
            _onLanguageChanged = onLanguageChanged;
            // Every edit below goes to these objects returned by Clone(), not to the bindings
            // passed in.
            _workingStartStop = startStop.Clone();
            _workingPauseResume = pauseResume.Clone();
            ResultStartStop = _workingStartStop;
            ResultPauseResume = _workingPauseResume;

            StartStopEnabledToggle.IsOn = _workingStartStop.Enabled;
            PauseResumeEnabledToggle.IsOn = _workingPauseResume.Enabled;
            RefreshDisplayTexts();

            _saveFolderPath = saveFolderPath;
            SaveFolderDisplayText.Text = string.IsNullOrEmpty(_saveFolderPath) ? Loc.T("Common.NotSet") : _saveFolderPath;

            _themeComboInitializing = true;
            // Index 1 is Light and any other theme maps to index 0, Dark; the flag around it stops
            // OnThemeChanged from sending the current theme straight back to the caller.
            ThemeCombo.SelectedIndex = currentTheme == AppTheme.Light ? 1 : 0;
            _themeComboInitializing = false;

            _languageComboInitializing = true;
            foreach (AppLanguage lang in SupportedLanguages.All)
            {
                LanguageCombo.Items.Add(new ComboBoxItem { Content = lang.NativeName, Tag = lang.Tag });
            }
            // Falls back to the first supported language when no tag equals currentLanguageTag
            // exactly.
            int selectedLanguageIndex = 0;
            for (int i = 0; i < SupportedLanguages.All.Count; i++)
            {
                if (SupportedLanguages.All[i].Tag == currentLanguageTag)
                {
                    selectedLanguageIndex = i;
                    break;
                }
            }
            LanguageCombo.SelectedIndex = selectedLanguageIndex;
            _languageComboInitializing = false;

            ApplyLocalizedText();
            // Re-localizes the open dialog whenever the language changes; the Closed handler
            // unsubscribes so the event no longer calls into a closed dialog.
            Loc.LanguageChanged += OnLocLanguageChanged;

            Closed += (_, _) =>
            {
                // Failsafe for any close path that skips the capture panel's normal
                // save/cancel/escape handlers — never leave the global hotkeys unregistered.
                EndListeningAndRestoreHotkeys();
                Loc.LanguageChanged -= OnLocLanguageChanged;
            };
        }

        private void OnLocLanguageChanged(object? sender, EventArgs e) => ApplyLocalizedText();

        private void ApplyLocalizedText()
        {
            Title = Loc.T("Settings.Title");
            PrimaryButtonText = Loc.T("Common.Save");
            CloseButtonText = Loc.T("Common.Close");

            AppearanceHeaderText.Text = Loc.T("Settings.Appearance.Header");
            ThemeLabelText.Text = Loc.T("Settings.Appearance.Theme");
            ThemeDarkItem.Content = Loc.T("Settings.Appearance.ThemeDark");
            ThemeLightItem.Content = Loc.T("Settings.Appearance.ThemeLight");
            LanguageLabelText.Text = Loc.T("Settings.Appearance.Language");

            KeyboardShortcutsHeaderText.Text = Loc.T("Settings.KeyboardShortcuts.Header");
            StartStopLabelText.Text = Loc.T("Settings.KeyboardShortcuts.StartStop");
            PauseResumeLabelText.Text = Loc.T("Settings.KeyboardShortcuts.PauseResume");
            StartStopChangeButton.Content = Loc.T("Common.Change");
            PauseResumeChangeButton.Content = Loc.T("Common.Change");
            ResetDefaultsButton.Content = Loc.T("Settings.KeyboardShortcuts.ResetToDefaults");
            ListeningPromptText.Text = Loc.T("Settings.KeyboardShortcuts.PressPreferredShortcut");
            ListeningSaveButton.Content = Loc.T("Common.Save");
            ListeningCancelButton.Content = Loc.T("Common.Cancel");

            RecordingsHeaderText.Text = Loc.T("Settings.Recordings.Header");
            SaveFolderLabelText.Text = Loc.T("Settings.Recordings.DefaultSaveFolder");
            ChangeFolderButton.Content = Loc.T("Settings.Recordings.ChangeFolder");
            // Only the placeholder needs re-translating; a real folder path is shown as it is.
            if (string.IsNullOrEmpty(_saveFolderPath))
            {
                SaveFolderDisplayText.Text = Loc.T("Common.NotSet");
            }

            // Re-selects the current theme item so the closed combo box shows its re-localized text.
            _themeComboInitializing = true;
            // Without the flag, the brief -1 selection would reach OnThemeChanged, where any index
            // other than 1 maps to Dark, so a Light theme would be reported as Dark and then Light
            // again.
            int currentThemeIndex = ThemeCombo.SelectedIndex;
            ThemeCombo.SelectedIndex = -1;
            ThemeCombo.SelectedIndex = currentThemeIndex;
            _themeComboInitializing = false;
        }

        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_themeComboInitializing)
            {
                return;
            }

            AppTheme theme = ThemeCombo.SelectedIndex == 1 ? AppTheme.Light : AppTheme.Dark;
            // Sets the dialog's own RequestedTheme before notifying the caller, so the open dialog
            // shows the new theme too.
            RequestedTheme = theme == AppTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
            _onThemeChanged(theme);
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_languageComboInitializing)
            {
                return;
            }

            // Tag holds the language tag stored when the items were built in the constructor.
            if (LanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                _onLanguageChanged(tag);
            }
        }

        /// <summary>
        /// Called after any change to the working bindings so the labels show their current
        /// combinations.
        /// </summary>
        private void RefreshDisplayTexts()
        {
            StartStopDisplayText.Text = _workingStartStop.DisplayText();
            PauseResumeDisplayText.Text = _workingPauseResume.DisplayText();

            StartStopChangeButton.IsEnabled = true;
            PauseResumeChangeButton.IsEnabled = true;
        }

        private void OnChangeStartStopClick(object sender, RoutedEventArgs e)
        {
            BeginListening("StartStop");
        }

        private void OnChangePauseResumeClick(object sender, RoutedEventArgs e)
        {
            BeginListening("PauseResume");
        }

        /// <summary>
        /// Shows the capture panel and focuses it so key presses reach OnListeningKeyDown; the
        /// panel's Save button stays disabled until a valid combination is pressed.
        /// </summary>
        private void BeginListening(string target)
        {
            _listeningTarget = target;
            _listeningModifiers = 0;
            _listeningVirtualKey = 0;

            ListeningPromptText.Text = Loc.T("Settings.KeyboardShortcuts.PressPreferredShortcut");
            ListeningDetectedText.Text = string.Empty;
            ListeningErrorText.Visibility = Visibility.Collapsed;
            ListeningSaveButton.IsEnabled = false;
            ListeningPanel.Visibility = Visibility.Visible;
            ListeningPanel.Focus(FocusState.Programmatic);

            // Suspend both global hotkeys while capturing, so pressing a registered
            // combination here doesn't start or pause a clip.
            if (!_hotkeysSuspendedForListening)
            {
                _hotkeyService.Unregister(StartStopHotkeyId);
                _hotkeyService.Unregister(PauseResumeHotkeyId);
                _hotkeysSuspendedForListening = true;
            }
        }

        /// <summary>
        /// Re-registers from the working bindings, so after a capture save the new combination is
        /// the one registered, and a binding switched off stays unregistered.
        /// </summary>
        private void EndListeningAndRestoreHotkeys()
        {
            if (!_hotkeysSuspendedForListening)
            {
                return;
            }

            _hotkeysSuspendedForListening = false;

            if (_workingStartStop.Enabled)
            {
                _hotkeyService.TryRegister(StartStopHotkeyId, _workingStartStop.Modifiers, _workingStartStop.VirtualKey);
            }
            if (_workingPauseResume.Enabled)
            {
                _hotkeyService.TryRegister(PauseResumeHotkeyId, _workingPauseResume.Modifiers, _workingPauseResume.VirtualKey);
            }
        }

        /// <summary>
        /// Separates a lone modifier press, which only updates the preview, from the key that
        /// completes the combination.
        /// </summary>
        private static bool IsModifierKey(VirtualKey key)
        {
            return key == VirtualKey.Shift || key == VirtualKey.LeftShift || key == VirtualKey.RightShift ||
                   key == VirtualKey.Control || key == VirtualKey.LeftControl || key == VirtualKey.RightControl ||
                   key == VirtualKey.Menu || key == VirtualKey.LeftMenu || key == VirtualKey.RightMenu ||
                   key == VirtualKey.LeftWindows || key == VirtualKey.RightWindows;
        }

        private void OnListeningKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Marks every key handled so it does not also reach the dialog's own key handling
            // while capturing.
            e.Handled = true;

            if (e.Key == VirtualKey.Escape)
            {
                OnListeningCancelClick(sender, new RoutedEventArgs());
                return;
            }

            if (IsModifierKey(e.Key))
            {
                // Holding Ctrl and Shift, for example, shows Ctrl+Shift+... until a non-modifier
                // key arrives.
                _listeningModifiers = CurrentModifierMask();
                ListeningDetectedText.Text = DescribeModifiers(_listeningModifiers) + "...";
                return;
            }

            // Modifiers are read again at the moment the main key goes down, so one released
            // before then is not included.
            _listeningModifiers = CurrentModifierMask();
            _listeningVirtualKey = (uint)e.Key;

            HotkeyBinding detected = new HotkeyBinding { Enabled = true, Modifiers = _listeningModifiers, VirtualKey = _listeningVirtualKey };
            ListeningDetectedText.Text = detected.DisplayText();

            // A bare letter or digit would be taken from typing in every app, so it needs a modifier.
            if (_listeningModifiers == 0 && e.Key is >= VirtualKey.A and <= VirtualKey.Z or >= VirtualKey.Number0 and <= VirtualKey.Number9)
            {
                // The pattern covers A to Z and 0 to 9 only, so K alone fails here while F5 alone
                // or Ctrl+K goes on to the next checks.
                ShowListeningError(Loc.T("Settings.KeyboardShortcuts.ModifierRequiredError"));
                return;
            }

            // Compared only with the other binding and only while it is enabled; matching this
            // binding's own current combination is allowed.
            HotkeyBinding other = _listeningTarget == "StartStop" ? _workingPauseResume : _workingStartStop;
            if (other.Enabled && other.SameCombination(detected))
            {
                ShowListeningError(Loc.T("Settings.KeyboardShortcuts.AlreadyAssignedError"));
                return;
            }

            // Runs only once the local checks pass; whether a combination counts as available is
            // decided by the hotkey service.
            if (!_hotkeyService.IsAvailable(_listeningModifiers, _listeningVirtualKey))
            {
                ShowListeningError(Loc.T("Settings.KeyboardShortcuts.InUseError"));
                return;
            }

            ListeningErrorText.Visibility = Visibility.Collapsed;
            ListeningSaveButton.IsEnabled = true;
        }

        private void ShowListeningError(string message)
        {
            ListeningErrorText.Text = message;
            ListeningErrorText.Visibility = Visibility.Visible;
            ListeningSaveButton.IsEnabled = false;
        }

        /// <summary>
        /// Reads live key state for the current thread rather than the event's key, covering Ctrl,
        /// Shift and Alt only; Windows keys count as modifiers in IsModifierKey but add no bit
        /// here.
        /// </summary>
        private static uint CurrentModifierMask()
        {
            uint mask = 0;
            if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
            {
                mask |= Native.NativeMethods.MOD_CONTROL;
            }
            if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
            {
                mask |= Native.NativeMethods.MOD_SHIFT;
            }
            if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
            {
                mask |= Native.NativeMethods.MOD_ALT;
            }
            return mask;
        }

        private static string DescribeModifiers(uint mods)
        {
            List<string> parts = new List<string>();
            if ((mods & Native.NativeMethods.MOD_CONTROL) != 0)
            {
                parts.Add("Ctrl");
            }
            if ((mods & Native.NativeMethods.MOD_SHIFT) != 0)
            {
                parts.Add("Shift");
            }
            if ((mods & Native.NativeMethods.MOD_ALT) != 0)
            {
                parts.Add("Alt");
            }
            // The trailing plus suits the preview: Ctrl with Alt gives Ctrl+Alt+, and no modifiers
            // give an empty string.
            return parts.Count == 0 ? string.Empty : string.Join("+", parts) + "+";
        }

        private void OnListeningSaveClick(object sender, RoutedEventArgs e)
        {
            // Uses the values from the last key press, which passed validation, since any failing
            // press disables the Save button again.
            HotkeyBinding target = _listeningTarget == "StartStop" ? _workingStartStop : _workingPauseResume;
            target.Modifiers = _listeningModifiers;
            target.VirtualKey = _listeningVirtualKey;
            target.Enabled = true;
            // Saving a captured combination also switches that binding on and brings its toggle in
            // line.
            if (_listeningTarget == "StartStop")
            {
                StartStopEnabledToggle.IsOn = true;
            }
            else
            {
                PauseResumeEnabledToggle.IsOn = true;
            }

            ListeningPanel.Visibility = Visibility.Collapsed;
            _listeningTarget = null;
            RefreshDisplayTexts();
            // Called after the working binding is updated so the new combination is the one
            // registered.
            EndListeningAndRestoreHotkeys();
        }

        private void OnListeningCancelClick(object sender, RoutedEventArgs e)
        {
            // Leaves the working binding untouched and registers the previous combinations again;
            // Escape in the capture panel also ends up here.
            ListeningPanel.Visibility = Visibility.Collapsed;
            _listeningTarget = null;
            EndListeningAndRestoreHotkeys();
        }

        private void OnStartStopEnabledToggled(object sender, RoutedEventArgs e)
        {
            // Only the working binding changes; no hotkey is registered or unregistered here.
            _workingStartStop.Enabled = StartStopEnabledToggle.IsOn;
        }

        private void OnPauseResumeEnabledToggled(object sender, RoutedEventArgs e)
        {
            _workingPauseResume.Enabled = PauseResumeEnabledToggle.IsOn;
        }

        private void OnResetDefaultsClick(object sender, RoutedEventArgs e)
        {
            HotkeyBinding defaultStartStop = HotkeyBinding.StartStopDefault();
            HotkeyBinding defaultPauseResume = HotkeyBinding.PauseResumeDefault();

            // Copies field by field into the existing working objects, keeping the references
            // already handed out through the Result properties.
            _workingStartStop.Enabled = defaultStartStop.Enabled;
            _workingStartStop.Modifiers = defaultStartStop.Modifiers;
            _workingStartStop.VirtualKey = defaultStartStop.VirtualKey;
            _workingPauseResume.Enabled = defaultPauseResume.Enabled;
            _workingPauseResume.Modifiers = defaultPauseResume.Modifiers;
            _workingPauseResume.VirtualKey = defaultPauseResume.VirtualKey;

            StartStopEnabledToggle.IsOn = true;
            PauseResumeEnabledToggle.IsOn = true;
            // Also hides the same-shortcut error that OnSaveClick may have shown.
            HotkeyErrorText.Visibility = Visibility.Collapsed;
            RefreshDisplayTexts();
        }

        private void OnChangeFolderClick(object sender, RoutedEventArgs e)
        {
            // Hide closes the dialog and raises Closed, which restores any hotkeys suspended for
            // capturing.
            ChangeFolderRequested = true;
            Hide();
        }

        private void OnSaveClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Setting Cancel keeps the dialog open; when either shortcut is disabled or the two
            // differ, the save goes through and the Result properties are set from the working
            // bindings.
            if (_workingStartStop.Enabled && _workingPauseResume.Enabled && _workingStartStop.SameCombination(_workingPauseResume))
            {
                HotkeyErrorText.Text = Loc.T("Settings.KeyboardShortcuts.SameShortcutError");
                HotkeyErrorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            ResultStartStop = _workingStartStop;
            ResultPauseResume = _workingPauseResume;
        }
    }
}
