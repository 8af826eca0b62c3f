using Foundation;

namespace C4Updater
{
    [Register("DeviceConfigPageController")]
    partial class DeviceConfigPageController
    {
        [Outlet]
        AppKit.NSComboBox autoPowerOff { get; set; }

        [Outlet]
        AppKit.NSTextField autoPowerOffLabel { get; set; }

        [Outlet]
        AppKit.NSStackView autoPowerOffPanel { get; set; }

        [Outlet]
        AppKit.NSTextField availableVersion { get; set; }

        [Outlet]
        AppKit.NSTextField availableVersionLabel { get; set; }

        [Outlet]
        AppKit.NSStackView availableVersionPanel { get; set; }

        [Outlet]
        AppKit.NSSwitch BTVolumeActive { get; set; }

        [Outlet]
        AppKit.NSTextField BTVolumeLabel { get; set; }

        [Outlet]
        AppKit.NSStackView BTVolumePanel { get; set; }

        [Outlet]
        AppKit.NSStackView configButtonsPanel { get; set; }

        [Outlet]
        AppKit.NSTabViewItem configPage { get; set; }

        [Outlet]
        AppKit.NSTextField deviceVersion { get; set; }

        [Outlet]
        AppKit.NSTextField deviceVersionLabel { get; set; }

        [Outlet]
        AppKit.NSStackView deviceVersionPanel { get; set; }

        [Outlet]
        AppKit.NSComboBox lowBatteryInterval { get; set; }

        [Outlet]
        AppKit.NSTextField lowBatteryLabel { get; set; }

        [Outlet]
        AppKit.NSStackView lowBatteryPanel { get; set; }

        [Outlet]
        AppKit.NSComboBox mutedInterval { get; set; }

        [Outlet]
        AppKit.NSStackView mutedIntervalPanel { get; set; }

        [Outlet]
        AppKit.NSTextField muteIntervalLabel { get; set; }

        [Outlet]
        AppKit.NSImageView picture { get; set; }

        [Outlet]
        AppKit.NSProgressIndicator progressBar { get; set; }

        [Outlet]
        AppKit.NSButton resetButton { get; set; }

        [Outlet]
        AppKit.NSButton searchUpdatesButton { get; set; }

        [Outlet]
        AppKit.NSTabView settingsTabs { get; set; }

        [Outlet]
        AppKit.NSSwitch speechRecognitionEnabled { get; set; }

        [Outlet]
        AppKit.NSTextField speechRecognitionLabel { get; set; }

        [Outlet]
        AppKit.NSStackView speechRecognitionPanel { get; set; }

        [Outlet]
        AppKit.NSView statusBar { get; set; }

        [Outlet]
        AppKit.NSTextField statusBarLabel { get; set; }

        [Outlet]
        AppKit.NSStackView updateButtonsPanel { get; set; }

        [Outlet]
        AppKit.NSButton updateDeviceButton { get; set; }

        [Outlet]
        AppKit.NSButton updateFromLocalButton { get; set; }

        [Outlet]
        AppKit.NSTabViewItem updatePage { get; set; }

        [Outlet]
        AppKit.NSButton uploadConfigButton { get; set; }

        [Outlet]
        AppKit.NSComboBox voicePromptLanguage { get; set; }

        [Outlet]
        AppKit.NSTextField voicePromptLanguageLabel { get; set; }

        [Outlet]
        AppKit.NSStackView voicePromptLanguagePanel { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (autoPowerOff != null) {
                autoPowerOff.Dispose();
                autoPowerOff = null;
            }

            if (autoPowerOffLabel != null) {
                autoPowerOffLabel.Dispose();
                autoPowerOffLabel = null;
            }

            if (autoPowerOffPanel != null) {
                autoPowerOffPanel.Dispose();
                autoPowerOffPanel = null;
            }

            if (availableVersion != null) {
                availableVersion.Dispose();
                availableVersion = null;
            }

            if (availableVersionLabel != null) {
                availableVersionLabel.Dispose();
                availableVersionLabel = null;
            }

            if (availableVersionPanel != null) {
                availableVersionPanel.Dispose();
                availableVersionPanel = null;
            }

            if (BTVolumeActive != null) {
                BTVolumeActive.Dispose();
                BTVolumeActive = null;
            }

            if (BTVolumeLabel != null) {
                BTVolumeLabel.Dispose();
                BTVolumeLabel = null;
            }

            if (BTVolumePanel != null) {
                BTVolumePanel.Dispose();
                BTVolumePanel = null;
            }

            if (configButtonsPanel != null) {
                configButtonsPanel.Dispose();
                configButtonsPanel = null;
            }

            if (configPage != null) {
                configPage.Dispose();
                configPage = null;
            }

            if (deviceVersion != null) {
                deviceVersion.Dispose();
                deviceVersion = null;
            }

            if (deviceVersionLabel != null) {
                deviceVersionLabel.Dispose();
                deviceVersionLabel = null;
            }

            if (deviceVersionPanel != null) {
                deviceVersionPanel.Dispose();
                deviceVersionPanel = null;
            }

            if (lowBatteryInterval != null) {
                lowBatteryInterval.Dispose();
                lowBatteryInterval = null;
            }

            if (lowBatteryLabel != null) {
                lowBatteryLabel.Dispose();
                lowBatteryLabel = null;
            }

            if (lowBatteryPanel != null) {
                lowBatteryPanel.Dispose();
                lowBatteryPanel = null;
            }

            if (mutedInterval != null) {
                mutedInterval.Dispose();
                mutedInterval = null;
            }

            if (mutedIntervalPanel != null) {
                mutedIntervalPanel.Dispose();
                mutedIntervalPanel = null;
            }

            if (muteIntervalLabel != null) {
                muteIntervalLabel.Dispose();
                muteIntervalLabel = null;
            }

            if (picture != null) {
                picture.Dispose();
                picture = null;
            }

            if (progressBar != null) {
                progressBar.Dispose();
                progressBar = null;
            }

            if (resetButton != null) {
                resetButton.Dispose();
                resetButton = null;
            }

            if (searchUpdatesButton != null) {
                searchUpdatesButton.Dispose();
                searchUpdatesButton = null;
            }

            if (settingsTabs != null) {
                settingsTabs.Dispose();
                settingsTabs = null;
            }

            if (speechRecognitionEnabled != null) {
                speechRecognitionEnabled.Dispose();
                speechRecognitionEnabled = null;
            }

            if (speechRecognitionLabel != null) {
                speechRecognitionLabel.Dispose();
                speechRecognitionLabel = null;
            }

            if (speechRecognitionPanel != null) {
                speechRecognitionPanel.Dispose();
                speechRecognitionPanel = null;
            }

            if (statusBar != null) {
                statusBar.Dispose();
                statusBar = null;
            }

            if (statusBarLabel != null) {
                statusBarLabel.Dispose();
                statusBarLabel = null;
            }

            if (updateButtonsPanel != null) {
                updateButtonsPanel.Dispose();
                updateButtonsPanel = null;
            }

            if (updateDeviceButton != null) {
                updateDeviceButton.Dispose();
                updateDeviceButton = null;
            }

            if (updateFromLocalButton != null) {
                updateFromLocalButton.Dispose();
                updateFromLocalButton = null;
            }

            if (updatePage != null) {
                updatePage.Dispose();
                updatePage = null;
            }

            if (uploadConfigButton != null) {
                uploadConfigButton.Dispose();
                uploadConfigButton = null;
            }

            if (voicePromptLanguage != null) {
                voicePromptLanguage.Dispose();
                voicePromptLanguage = null;
            }

            if (voicePromptLanguageLabel != null) {
                voicePromptLanguageLabel.Dispose();
                voicePromptLanguageLabel = null;
            }

            if (voicePromptLanguagePanel != null) {
                voicePromptLanguagePanel.Dispose();
                voicePromptLanguagePanel = null;
            }
        }
    }
}
