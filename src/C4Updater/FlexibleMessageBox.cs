namespace C4Updater
{
    /// <summary>
    /// Message boxes shown as alerts. mbOnScreen holds the alert on screen, so that Show(null)
    /// can take it away.
    /// </summary>
    internal class FlexibleMessageBox
    {
        private static AppKit.NSAlert mbOnScreen;

        // The answers of each MessageBoxButtons choice, in the order of its buttons.
        private static readonly DialogResult[][] buttonResults =
        {
            new[] { DialogResult.OK },
            new[] { DialogResult.OK, DialogResult.Cancel },
            new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            new[] { DialogResult.Yes, DialogResult.No },
            new[] { DialogResult.Retry, DialogResult.Cancel }
        };

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(text, caption, buttons, icon, null, true);
        }

        /// <summary>
        /// Shows the caption with the text (and url) and one button per answer. A modal box waits and
        /// returns the answer, Cancel when it is taken away; otherwise it stays on screen and None
        /// is returned at once.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, string url, bool modal)
        {
            DialogResult[] results = buttonResults[(int)buttons];
            var alert = new AppKit.NSAlert
            {
                MessageText = caption,
                InformativeText = url == null ? text : text + "\n" + url,
                AlertStyle = icon == MessageBoxIcon.Error ? AppKit.NSAlertStyle.Critical
                    : icon == MessageBoxIcon.Warning ? AppKit.NSAlertStyle.Warning : AppKit.NSAlertStyle.Informational
            };
            foreach (var result in results)
            {
                alert.AddButton(C4updater.Properties.messages.ResourceManager.GetString(result.ToString()));
            }

            var previous = mbOnScreen;
            mbOnScreen = alert;
            if (!modal)
            {
                alert.BeginSheet(AppKit.NSApplication.SharedApplication.MainWindow);
                return DialogResult.None;
            }

            // The first button answers 1000, the next 1001, ...; an aborted alert answers -1001.
            int answer = (int)alert.RunModal() - 1000;
            mbOnScreen = previous;
            return answer >= 0 && answer < results.Length ? results[answer] : DialogResult.Cancel;
        }

        /// <summary>
        /// Takes the box on screen away, if there is one: a waiting box returns as cancelled. The
        /// callers pass null and nothing new is shown.
        /// </summary>
        public static void Show(string text)
        {
            if (mbOnScreen != null)
            {
                var app = AppKit.NSApplication.SharedApplication;
                if (app.ModalWindow == mbOnScreen.Window)
                {
                    app.AbortModal();
                }
                else
                {
                    app.MainWindow.EndSheet(mbOnScreen.Window);
                }
                mbOnScreen = null;
            }
        }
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
