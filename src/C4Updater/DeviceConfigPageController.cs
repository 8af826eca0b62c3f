/*
 * Drives a macOS AppKit page with device update and configuration controls. Button actions only
 * raise events carrying programName, programFilePath or uiState, and the subscriber does the real
 * work. The subscriber then calls the public setters back to show status text, versions, progress
 * and the connection picture. Status text takes two calls: SetStatusBarMessage caches the text and
 * updateStatusBar copies it to the label. Editing a config combo box enables the upload and reset
 * buttons through the write-only configChanged setter.
 */
using System;

using Foundation;
using AppKit;

using Common;

namespace C4Updater
{
    public partial class DeviceConfigPageController : NSViewController
    {
        void Initialize()
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
        }

        #region Actions
        [Action("searchUpdatesButton_Pressed:")]
        void searchUpdatesButton_Pressed(NSButton sender)
        {
            // Only forwards programName to the subscribers; the controller does no searching
            // itself.
            SearchUpdatesButtonPressed?.Invoke(programName);
        }

        [Action("updateFromLocalButton_Pressed:")]
        void updateFromLocalButton_Pressed(NSButton sender)
        {
            // Handlers receive two strings in order: the program name first, then the local file
            // path.
            UpdateFromLocalButtonPressed?.Invoke(programName, programFilePath);
        }

        [Action("updateDeviceButton_Pressed:")]
        void updateDeviceButton_Pressed(NSButton sender)
        {
            UpdateDeviceButtonPressed?.Invoke(programName);
        }

        [Action("resetButton_Pressed:")]
        void resetButton_Pressed(NSButton sender)
        {
            ResetButtonPressed?.Invoke(programName);
        }

        /// <summary>
        /// Any combo box edit lands here, so every config field marks the page as changed the same
        /// way.
        /// </summary>
        [Action("configChangedEvent:")]
        void configChangedEvent(NSComboBox sender)
        {
            // This turns on both the upload and reset buttons through the property setter; no
            // changed flag is stored.
            configChanged = true;
        }

        [Action("uploadConfigButton_Pressed:")]
        void uploadConfigButton_Pressed(NSButton sender)
        {
            // uiState is declared nullable, so handlers must accept a null ConfigUIState.
            UploadConfigButtonPressed?.Invoke(programName, uiState);
        }
        #endregion
    }
}



namespace C4Updater
{
    public partial class DeviceConfigPageController
    {
        #region Public Events
        /// Events -> Action to be performed in C4UpdaterApp

        // Update UI Event Handling:
        public event Action<string>? SearchUpdatesButtonPressed = delegate { };
        /// <summary>
        /// The empty delegate initializers mean a press with no subscribers runs a no-op list
        /// instead of failing.
        /// </summary>
        public event Action<string, string>? UpdateFromLocalButtonPressed = delegate { };
        public event Action<string>? UpdateDeviceButtonPressed = delegate { };
        public event Action<string>? ResetButtonPressed = delegate { };

        // Config UI Event Handling:
        public event Action<string, ConfigUIState>? UploadConfigButtonPressed = delegate { };

        /// <summary>
        /// Write-only: it has no backing field and no getter, so assigning false simply disables
        /// both buttons again.
        /// </summary>
        private bool configChanged
        {
            set
            {
                uploadConfigButton.Enabled = value;
                resetButton.Enabled = value;
            }
        }
        #endregion
    }
}


namespace C4Updater
{
    public partial class DeviceConfigPageController : NSViewController
    {
        #region Public Functions
        /// <summary>
        /// Sets if the controls are visible or not.
        /// </summary>
        /// <param name="visible">True: Controls visible.</param>
        public void SetControlsVisible(bool visible)
        {
            // Both showing and hiding also clear the version and config text fields below, so a
            // caller that shows the page must fill them again.
            picture.Hidden = !visible;
            updatePage.View.Hidden = !visible;

            configButtonsPanel.Hidden = !visible;
            updateButtonsPanel.Hidden = !visible;
            settingsTabs.Hidden = !visible;

            deviceVersionPanel.Hidden = !visible;
            availableVersionPanel.Hidden = !visible;

            configPage.View.Hidden = !visible;
            updatePage.View.Hidden = !visible;

            // The text is cleared whatever the value of visible, so earlier version strings never
            // survive a call.
            deviceVersion.StringValue = "";
            availableVersion.StringValue = "";

            autoPowerOff.StringValue = "";
            lowBatteryInterval.StringValue = "";
            mutedInterval.StringValue = "";

            // The language box goes back to its first item rather than keeping the previous
            // choice.
            voicePromptLanguage.SelectItem(0);

            // The progress bar follows the same visibility as the other panels.
            progressBar.Hidden = !visible;
        }

        /// <summary>
        /// Sets the progress bar to Continious mode.
        /// </summary>
        public void SetProgressBarContinious()
        {
            // In determinate mode the bar draws DoubleValue as a fraction of MaxValue.
            progressBar.Indeterminate = false;
        }

        /// <summary>
        /// Sets the progress bar to Indeterminate Spinning mode.
        /// </summary>
        public void SetProgressBarSpinning()
        {
            // In indeterminate mode DoubleValue is ignored and the bar only spins, which needs
            // StartAnimation.
            progressBar.Indeterminate = true;
        }

        /// <summary>
        /// Sets the progress bar value.
        /// </summary>
        /// <param name="value">Percentage in the range 0-100.</param>
        public void SetProgressBarValue(int value)
        {
            // StartAnimation runs before each value change so a bar left in spinning mode keeps
            // moving. For example, with MaxValue 100 a value of 50 fills half the bar.
            progressBar.StartAnimation(this);
            progressBar.DoubleValue = value;
        }

        /// <summary>
        /// Sets the progress bar max value (100%).
        /// </summary>
        /// <param name="value">Maximum value.</param>
        public void SetProgressBarMaxValue(int value)
        {
            progressBar.StartAnimation(this);
            // Values are relative to this maximum. For example, after setting 200, a value of 50
            // fills a quarter of the bar.
            progressBar.MaxValue = value;
        }

        /// <summary>
        /// Updates the status bar.
        /// </summary>
        public void updateStatusBar()
        {
            // The label shows only what SetStatusBarMessage last cached, so call this after that
            // method.
            statusBarLabel.StringValue = StatusBarMessage;
        }

        /// <summary>
        /// Sets the value of the status bar string.
        /// </summary>
        /// <param name="Message">StatusBarMessageEnum.MSG_ID_.</param>
        /// <param name="Args">Arguments if necessary.</param>
        public void SetStatusBarMessage(DeviceUpdater.StatusBarMessageEnum Message, DeviceUpdater.StatusBarMessageArgs Args)
        {
            // Enum values without a case leave the previous message unchanged. Args is read only
            // by the credits, waiting and invalid-file cases.
            switch (Message)
            {
                case DeviceUpdater.StatusBarMessageEnum.MSG_APP_STARTED:
                    StatusBarMessage = C4UpdaterConstants.appStarted;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_DEVICE_NOT_CONNECTED:
                    StatusBarMessage = C4UpdaterConstants.connectDevice;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_DEVICE_CONNECTED:
                    StatusBarMessage = C4UpdaterConstants.deviceConnected;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_ERROR_READING_DEVICE_INFO:
                    StatusBarMessage = C4UpdaterConstants.errorDeviceInfo;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_BUSY_ONTHE_MOVE:
                    StatusBarMessage = C4UpdaterConstants.onTheMove;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_IN_PROGRESS:
                    StatusBarMessage = C4UpdaterConstants.inProgress;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_SEARCHING_UPDATES:
                    StatusBarMessage = C4UpdaterConstants.searchUpdates;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_WARNING_MULTIPLE_CREDITS:
                    // For example, currentCredits 2 and newCredits 3 give the constant text
                    // followed by "2 VS 3".
                    StatusBarMessage = $"{C4UpdaterConstants.multipleCredits} {Args.currentCredits} VS {Args.newCredits}";
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_WAITING_FOR_RESPONSE:
                    // For example, nSeconds 5 appends "5s" to the waiting text.
                    StatusBarMessage = $"{C4UpdaterConstants.waitingResponse} {Args.nSeconds}s";
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_FILE_UPLOADED:
                    StatusBarMessage = C4UpdaterConstants.configUploaded;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_PROGRAM_UPDATED:
                    StatusBarMessage = C4UpdaterConstants.updatedProgram;
                    break;

                case DeviceUpdater.StatusBarMessageEnum.MSG_ERROR_INVALID_FILE:
                    // The file extension from Args is appended after the invalid-file text.
                    StatusBarMessage = $"{C4UpdaterConstants.invalidFile} {Args.fileExtension}";
                    break;
            }
        }

        /// <summary>
        /// Sets the picture when the device is connected.
        /// </summary>
        public void SetPictureConnected()
        {
            // The image field is nullable, so the view can become visible with no image.
            picture.Image = pictureConnected;
            picture.Hidden = false;
        }

        /// <summary>
        /// Sets the picture when the device is disconnected.
        /// </summary>
        public void SetPictureDisconnected()
        {
            picture.Image = pictureDisconnected;
            picture.Hidden = false;
        }

        /// <summary>
        /// Sets the update controls if visible.
        /// </summary>
        /// <param name="visible">True: panels are visible.</param>
        public void SetUpdateControlsVisible(bool visible)
        {
            // Only the button panel is affected; the version panels keep their own visibility.
            updateButtonsPanel.Hidden = !visible;
        }

        /// <summary>
        /// Sets the update controls enabled.
        /// </summary>
        /// <param name="enabled">True: Buttons can be used.</param>
        public void SetUpdateControlsEnabled(bool enabled)
        {
            // This changes only whether the three update buttons respond, not whether they are
            // shown.
            searchUpdatesButton.Enabled = enabled;
            updateFromLocalButton.Enabled = enabled;
            updateDeviceButton.Enabled = enabled;
        }

        /// <summary>
        /// Sets the config controls if visible.
        /// </summary>
        /// <param name="visible">True: panels are visible.</param>
        public void SetConfigControlsVisible(bool visible)
        {
            // The tab view and the config button panel are shown or hidden together.
            configButtonsPanel.Hidden = !visible;
            settingsTabs.Hidden = !visible;
        }


        /// <summary>
        /// Sets the config controls enabled.
        /// </summary>
        /// <param name="enabled">True: Controls enabled.</param>
        public void SetConfigControlsEnabled(bool enabled)
        {
            // Enabling turns on reset and upload even when no combo box has changed, which
            // overrides the configChanged state.
            resetButton.Enabled = enabled;
            uploadConfigButton.Enabled = enabled;

            autoPowerOff.Enabled = enabled;
            lowBatteryInterval.Enabled = enabled;
            mutedInterval.Enabled = enabled;
            BTVolumeActive.Enabled = enabled;
            speechRecognitionEnabled.Enabled = enabled;
            voicePromptLanguage.Enabled = enabled;
        }

        /// <summary>
        /// Sets the device version.
        /// </summary>
        /// <param name="version">Version string.</param>
        public void SetDeviceVersion(string version)
        {
            deviceVersionPanel.Hidden = false;
            // An empty string clears the field, and any other string gets a "+v" prefix, so "1.2"
            // shows as "+v1.2". The panel is shown in both cases.
            deviceVersion.StringValue = version != "" ? $"+v{version}" : "";
        }

        /// <summary>
        /// Sets the device available version
        /// </summary>
        /// <param name="version">Version string.</param>
        public void SetAvailableVersion(string version)
        {
            availableVersionPanel.Hidden = false;
            // Same formatting as the device version: "" stays empty, and "2.0" becomes "+v2.0".
            availableVersion.StringValue = version != "" ? $"+v{version}" : "";
        }

        /// <summary>
        /// Sets the config UI from a ConfigUIState object.
        /// </summary>
        /// <param name="state">ConfigUIState object.</param>
        public void UpdateUIFromConfig(ConfigUIState state)
        {
            autoPowerOff.StringValue = state.AutoPowerOff;
            lowBatteryInterval.StringValue = state.LowBattery;
            mutedInterval.StringValue = state.MutedMode;
            // The switch is on for any VolumeLevel other than "", including null, and off only for
            // the empty string.
            BTVolumeActive.State = state.VolumeLevel != "" ? (int)NSCellStateValue.On : (int)NSCellStateValue.Off;

            speechRecognitionEnabled.State = state.SpeechRecognition ? (int)NSCellStateValue.On : (int)NSCellStateValue.Off;


            // An item is selected only on an exact match; results of -1 and indices at or beyond
            // Count are rejected, so an unknown language keeps the current selection.
            nint index = voicePromptLanguage.IndexOf(new NSString(state.VoicePromptLanguage));
            if (index != -1 && index < voicePromptLanguage.Count)
                voicePromptLanguage.SelectItem(index);
        }

        /// <summary>
        /// Reapplies every button title and label from C4UpdaterConstants. The status bar keeps its
        /// cached text until SetStatusBarMessage runs again.
        /// </summary>
        public void UpdateLanguage()
        {
            searchUpdatesButton.Title = C4UpdaterConstants.searchUpdates;
            updateFromLocalButton.Title = C4UpdaterConstants.updateFromFile;
            updateDeviceButton.Title = C4UpdaterConstants.updateDevice;

            resetButton.Title = C4UpdaterConstants.resetSettings;
            uploadConfigButton.Title = C4UpdaterConstants.processFile;


            deviceVersionLabel.StringValue = C4UpdaterConstants.deviceVersion;
            availableVersionLabel.StringValue = C4UpdaterConstants.availableVersion;

            autoPowerOffLabel.StringValue = C4UpdaterConstants.autoPowerOff;
			lowBatteryLabel.StringValue = C4UpdaterConstants.lowBattery;
			muteIntervalLabel.StringValue = C4UpdaterConstants.mutedMode;
            BTVolumeLabel.StringValue = C4UpdaterConstants.volumeLevel;

            speechRecognitionLabel.StringValue = C4UpdaterConstants.speechRecognition;
            voicePromptLanguageLabel.StringValue = C4UpdaterConstants.voicePromptLanguage;
        }

        /// <summary>
        /// Every direct subview of the settings tabs is shown in professional mode and hidden
        /// otherwise.
        /// </summary>
        private void _updateProfessionalMode()
        {
            foreach (NSView view in settingsTabs.Subviews)
            {
                view.Hidden = !professionalMode;
            }
        }

        public void UpdateProfessionalMode(bool professionalMode)
        {
            this.professionalMode = professionalMode;
            // The subviews change only while both the settings tabs and the config page view are
            // visible; otherwise only the flag is stored.
            if (!(settingsTabs.Hidden || configPage.View.Hidden))
            {
                _updateProfessionalMode();
            }
        }

        /// <summary>
        /// Executes the update device program by pressing the update program button.
        /// </summary>
        public void PressUpdateDeviceButton()
        {
            // Calls the action method directly, so it raises UpdateDeviceButtonPressed exactly as
            // a click would.
            updateDeviceButton_Pressed(updateDeviceButton);
        }
        #endregion
    }
}



namespace C4Updater
{
    public partial class DeviceConfigPageController : NSViewController
    {
        #region Public Common Variables
        // ConfigUI.
		private ConfigUIState? uiState;
        /// <summary>
        /// Holds the last value passed to UpdateProfessionalMode.
        /// </summary>
        private bool professionalMode;

        // UpdateUI.
        private NSImage? pictureConnected;
        private NSImage? pictureDisconnected;

        /// <summary>
        /// The message text is cached here until updateStatusBar copies it to the label.
        /// </summary>
        private string StatusBarMessage = "";
        /// <summary>
        /// Readonly, so its value is fixed at construction and sent unchanged with every update and
        /// reset event.
        /// </summary>
        private readonly string programName = "";
        private readonly string programFilePath = "";
        #endregion
    }
}
