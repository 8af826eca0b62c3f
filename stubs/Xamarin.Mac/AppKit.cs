// Stand-in for Xamarin.Mac's AppKit: the application, its menu, window, views, alerts and open
// panel. Each keeps its state; every visible change is printed as one line "[name] what".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSMenu MainMenu { get; set; }

        public NSApplicationDelegate Delegate { get; set; }

        public NSWindow MainWindow { get; internal set; }

        public NSWindow ModalWindow => Host.ModalWindow;

        /// <summary>Installs the main thread's run loop and reads the user's settings.</summary>
        public static void Init() => Host.Init();

        /// <summary>Loads Info.plist and the storyboard it names, starts the program and runs it.</summary>
        public static void Main(string[] args) => Host.Main();

        /// <summary>Ends the innermost modal loop, which then answers -1001 (NSModalResponseAbort).</summary>
        public void AbortModal() => Host.StopModal(-1001);

        [Export("terminate:")]
        public void Terminate(NSObject sender)
        {
            Delegate?.WillTerminate(new NSNotification());
            Environment.Exit(0);
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(nint handle) : base(handle)
        {
        }

        public NSView View { get; set; }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }

        public virtual void ViewDidAppear()
        {
        }
    }

    public class NSView : NSObject
    {
        internal NSView superview;
        internal NSWindow window;
        internal bool hidden;

        public NSWindow Window => window ?? superview?.Window;

        public CGRect Frame { get; set; }

        public bool Hidden
        {
            get => hidden;
            set
            {
                if (hidden != value) Host.Print(this, value ? "hidden" : "shown");
                hidden = value;
            }
        }
    }

    public class NSScrollView : NSView
    {
    }

    public class NSTextView : NSView
    {
        public bool Editable { get; set; } = true;

        /// <summary>Inserts the text; a text view that is not editable ignores it.</summary>
        public void InsertText(NSObject text)
        {
            if (Editable) Host.Print(this, text.ToString().TrimEnd('\n'));
        }
    }

    public class NSImageView : NSView
    {
        internal NSImage image;

        public NSImage Image
        {
            get => image;
            set
            {
                image = value;
                Host.Print(this, value == null ? "no image" : value.Describe());
            }
        }
    }

    public class NSProgressIndicator : NSView
    {
        internal double maxValue = 100, doubleValue;

        public double MaxValue
        {
            get => maxValue;
            set
            {
                if (maxValue != value) Host.Print(this, "max " + value.ToString(CultureInfo.InvariantCulture));
                maxValue = value;
            }
        }

        public double DoubleValue
        {
            get => doubleValue;
            set
            {
                if (doubleValue != value) Host.Print(this, "value " + value.ToString(CultureInfo.InvariantCulture));
                doubleValue = value;
            }
        }

        public void IncrementBy(double delta) => DoubleValue += delta;
    }

    /// <summary>
    /// An image: its name where it was loaded from the bundle or drawn from such an image, and the
    /// text drawn into it.
    /// </summary>
    public class NSImage : NSObject
    {
        internal static NSImage focused;
        internal readonly List<string> drawnText = new List<string>();

        public NSImage(CGSize size)
        {
            Size = size;
        }

        public CGSize Size { get; }

        /// <summary>The PNG of that name in the bundle's Resources folder, or null.</summary>
        public static NSImage ImageNamed(string name)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", name + ".png");
            if (!File.Exists(file)) return null;
            var header = new byte[24];
            using (var stream = File.OpenRead(file)) stream.ReadExactly(header);
            int BigEndian(int at) => header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3];
            return new NSImage(new CGSize(BigEndian(16), BigEndian(20))) { name = name };
        }

        public void LockFocus() => focused = this;

        public void UnlockFocus() => focused = null;

        /// <summary>Draws this image into the image that has the focus.</summary>
        public void Draw(CGRect rect)
        {
            focused.name = focused.name ?? name;
            focused.drawnText.AddRange(drawnText);
        }

        internal string Describe() => (name ?? "blank image") + (drawnText.Count > 0 ? " \"" + string.Join("", drawnText) + "\"" : "");
    }

    public class NSWindow : NSObject
    {
        internal string title;

        public string Title
        {
            get => title;
            set
            {
                if (title != value) Host.Print(this, "title " + value);
                title = value;
            }
        }

        public CGRect Frame { get; internal set; }

        public NSViewController ContentViewController { get; internal set; }

        /// <summary>The stand-in's windows have no title bar: the content fills the frame.</summary>
        public CGRect ContentRectFor(CGRect frame) => frame;

        public void SetContentSize(CGSize size)
        {
            Frame = new CGRect(Frame.X, Frame.Y, size.Width, size.Height);
            Host.Print(this, FormattableString.Invariant($"size {size.Width}x{size.Height}"));
        }

        public void Center()
        {
        }

        /// <summary>Closes a sheet that an alert shows on this window.</summary>
        public void EndSheet(NSWindow sheet) => Host.CloseSheet(sheet);
    }

    public enum NSCellStateValue
    {
        Mixed = -1,
        Off = 0,
        On = 1
    }

    public class NSMenu : NSObject
    {
        internal readonly List<NSMenuItem> items = new List<NSMenuItem>();

        public NSMenuItem[] Items => items.ToArray();

        public NSMenuItem ItemWithTag(nint tag) => items.Find(i => i.Tag == tag);

        public NSMenuItem ItemWithTitle(string title) => items.Find(i => i.Title == title);
    }

    public class NSMenuItem : NSObject
    {
        NSCellStateValue state;
        NSMenu submenu;

        public string Title { get; set; }

        public nint Tag { get; set; }

        public Selector Action { get; set; }

        public NSMenuItem ParentItem { get; internal set; }

        public bool HasSubmenu => submenu != null;

        public NSMenu Submenu
        {
            get => submenu;
            set
            {
                submenu = value;
                foreach (var item in value.items) item.ParentItem = this;
            }
        }

        public NSCellStateValue State
        {
            get => state;
            set
            {
                if (state != value) Host.Print(Title, "state " + value);
                state = value;
            }
        }
    }

    public delegate bool NSOpenSavePanelUrl(NSSavePanel panel, NSUrl url);

    public class NSSavePanel : NSObject
    {
        public NSOpenSavePanelUrl ShouldEnableUrl { get; set; }
    }

    /// <summary>
    /// Asks for a path on the input; one that the panel does not enable or cannot choose is
    /// refused, and "Cancel" cancels.
    /// </summary>
    public class NSOpenPanel : NSSavePanel
    {
        public static NSOpenPanel OpenPanel => new NSOpenPanel { name = "openPanel" };

        public bool CanChooseFiles { get; set; } = true;

        public bool CanChooseDirectories { get; set; }

        public bool AllowsMultipleSelection { get; set; }

        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        public nint RunModal()
        {
            Host.Print(this, "choose a path");
            return Host.RunModal(new NSWindow(), line =>
            {
                if (line == "Cancel") return 0;
                var path = Path.GetFullPath(line);
                var url = NSUrl.FromFilename(path);
                bool choosable = Directory.Exists(path) ? CanChooseDirectories : File.Exists(path) && CanChooseFiles;
                if (choosable && (ShouldEnableUrl == null || ShouldEnableUrl(this, url)))
                {
                    Urls = new[] { url };
                    return 1;
                }
                Host.Print(this, "cannot choose " + path);
                return null;
            });
        }
    }

    public enum NSAlertStyle
    {
        Warning = 0,
        Informational = 1,
        Critical = 2
    }

    /// <summary>
    /// An alert: printed with its buttons; it is answered by a line naming one of them.
    /// </summary>
    public class NSAlert : NSObject
    {
        internal readonly List<string> buttons = new List<string>();

        public NSAlertStyle AlertStyle { get; set; }

        public string MessageText { get; set; }

        public string InformativeText { get; set; }

        public NSWindow Window { get; } = new NSWindow { name = "alert" };

        public void AddButton(string title) => buttons.Add(title);

        /// <summary>Waits for a button: the first answers 1000, the next 1001, ...</summary>
        public nint RunModal()
        {
            Show();
            var response = Host.RunModal(Window, line =>
            {
                int index = buttons.IndexOf(line);
                if (index >= 0) return 1000 + index;
                Host.Print(Window, "no button " + line);
                return null;
            });
            Host.Print(Window, "closed");
            return response;
        }

        /// <summary>Shows the alert without waiting; it stays until a line names a button or the sheet ends.</summary>
        public void BeginSheet(NSWindow window)
        {
            Show();
            Host.Sheets.Add(this);
        }

        void Show() => Host.Print(Window, AlertStyle + ": " + MessageText + " | " + InformativeText + " | " + string.Join(" / ", buttons));
    }
}
