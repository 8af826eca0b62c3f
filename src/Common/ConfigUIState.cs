/*
 * Plain container of settings as the UI holds them: a name, two on/off flags, and selected indexes
 * for the list-based settings.
 */
namespace Common
{
    public class ConfigUIState
    {
        public string Name;
        public int VoicePromptLanguageSelectedIndex;
        public int MutedNotificationIntervalSelectedIndex;
        public int AutoPowerOffIntervalSelectedIndex;
        public int LowBatteryNotificationIntervalSelectedIndex;
        public bool BTVolumePromptsActive;
        public int DeviceTypeSelectedIndex;
        public bool SpeechActivationEnabled;
    }
}
