namespace C4Updater
{
    /// <summary>
    /// The field is never used within this class as shown.
    /// </summary>
    internal class FlexibleMessageBox
    {
        private static AppKit.NSAlert mbOnScreen;
    }

    public enum MessageBoxButtons
    {
        OK,
        OKCancel,
        AbortRetryIgnore,
        YesNoCancel,
        YesNo,
        RetryCancel
    }

    /// <summary>
    /// The icon values are multiples of 16, with None as zero.
    /// </summary>
    public enum MessageBoxIcon
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64
    }

    public enum DialogResult
    {
        None,
        OK,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No
    }
}
