/*
 * Controls the main updater window. On load it exits if another copy is running. It starts a 500
 * ms timer that hashes the list of /dev/tty.* entries through a shell. When that hash changes, it
 * runs ioreg, parses the XML property list with PList and keeps serial clients that sit under one
 * of two named registry entries. Their dial-in paths go to the Updater. Updater events drive the
 * progress bar, the console text and the status image. Menu validation allows open and search only
 * when exactly one device is connected and no update is running.
 */
using System;
using AppKit;
using Foundation;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using C4updater.Properties;

namespace C4Updater
{
    [Register("ViewController")]
    public class ViewController : NSViewController
    {
        /// <summary>
        /// The panel allows one file. Directories are enabled only so the user can browse them, and
        /// only names ending in .zip can be picked. A response of 1 is OK, and the chosen path goes
        /// to updateLocal.
        /// </summary>
        [Export("openDocument:")]
        void OpenDialog(NSObject sender)
        {
            NSOpenPanel op = NSOpenPanel.OpenPanel;

            op.CanChooseFiles = true;
            op.CanChooseDirectories = false;
            op.AllowsMultipleSelection = false;
            op.ShouldEnableUrl = (apanel, url) => { return (url.HasDirectoryPath || url.ToString().EndsWith(".zip")); };

            if (op.RunModal() == 1)  // OK response
            {
                NSUrl path = op.Urls[0];
                if (path != null)
                {
                    updater.updateLocal(path.Path);
                }
            }
        }

        [Export("searchForUpdates:")]
        void searchForUpdates(NSObject sender)
        {        
            updater.performUpdate(Updater.UpdateType.OnSearchForUpdate);
        }

        /// <summary>
        /// System.Threading.Timer. The field keeps the timer referenced so the garbage collector
        /// does not collect it and stop its callbacks.
        /// </summary>
        Timer fsWatchTimer;
        /// <summary>
        /// The last md5 output of the tty listing. It is null until the first tick, so the first
        /// tick always triggers a device scan.
        /// </summary>
        string fsTtyHash;
        internal Updater updater;

        public ViewController(nint handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Counts processes with this executable's file name. More than one means another
            // instance is running, so this one shows a message and terminates.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1)
            {
                FlexibleMessageBox.Show(messages.AlreadyRunning, "FYI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                NSApplication.SharedApplication.Terminate(null);
            }

            textView.Editable = false;

            //Timer
            fsWatchTimer = new Timer(fsWatchTimerEvent, null, 0, 500);

            // The updater runs the device tool as c4_diag.app and is told this app's own CFBundleVersion.
            updater = new Updater("app", NSBundle.MainBundle.InfoDictionary.ValueForKey(new NSString("CFBundleVersion")).ToString());
            // The timer above fires at once and then every 500 ms on pool threads, possibly before
            // updater is assigned; getUSBDevices checks updater for null before using it. The
            // progress handlers set the bar on whatever thread the Updater raises them.
            updater.print += print;
            updater.ProgressSetMax += (int max) => { progressBar.MaxValue = max; };
            updater.ProgressSetValue += (int val) => { progressBar.DoubleValue = val; };
            updater.ProgressIncValue += () => { progressBar.IncrementBy(1); };
            updater.updateItemsOnscreen += updateItemsOnscreen;
            updater.triggerUSBDeviceRecheck += getUSBDevices;
            updater.deviceEvent += Updater_deviceEvent;

            // update language selection menu
            langMenu = NSApplication.SharedApplication.MainMenu.ItemWithTag(1000).Submenu;
            // The menu tagged 1000 lists the languages. An English or German current culture
            // checks the matching item; any other culture leaves none checked.
            if(Thread.CurrentThread.CurrentCulture.Name.ToLower().StartsWith("en"))
            {
                langMenu.ItemWithTitle("English").State = NSCellStateValue.On;
            }
            else if(Thread.CurrentThread.CurrentCulture.Name.ToLower().StartsWith("de"))
            {
                langMenu.ItemWithTitle("Deutsch").State = NSCellStateValue.On;
            }

            updater.beginSearchForUpdates();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            // The console starts hidden, which shrinks the window by the console's height. The
            // development mode toggle brings it back.
            displayTextConsole(false);
            View.Window.Title = messages.MainTitle;
        }

        public override NSObject RepresentedObject
        {
            get
            {
                return base.RepresentedObject;
            }
            set
            {
                base.RepresentedObject = value;
            }
        }

        #region updating media

        private void Updater_deviceEvent(Updater.DeviceEvent ev, C4Device dev)
        {
        }

        /// <summary>
        /// With at least one device, the device and update versions are drawn at (20, 25) onto a
        /// same-size copy of the connected image. With no devices, the connect image is shown as it
        /// is.
        /// </summary>
        void updateItemsOnscreen()
        {
            print("Update screen\n");

            if (updater.deviceList.Count > 0)
            {
                NSString str = new NSString(updater.getDeviceVersion() + "\n" + updater.getUpdateVersion());

                NSImage ext_image = NSImage.ImageNamed("C4Connected");
                NSImage image = new NSImage(ext_image.Size);
                image.LockFocus();
                ext_image.Draw(new CoreGraphics.CGRect(0, 0, ext_image.Size.Width, ext_image.Size.Height));
                str.DrawAtPoint(new CoreGraphics.CGPoint(20, 25), new NSDictionary());
                image.UnlockFocus();
                this.image.Image = image;
            }


            else
            {
                NSImage cur_image = NSImage.ImageNamed("C4PleaseConnect");

                this.image.Image = cur_image;


            }
        }

        NSMenu langMenu;

        /// <summary>
        /// Only the open and search actions are restricted: they need no update in progress and
        /// exactly one device. Every other item stays enabled.
        /// </summary>
        [Action("validateUserInterfaceItem:")]
        public bool validateUserInterfaceItem(NSMenuItem item)
        {
            bool result = true;

            if (item.Action == new ObjCRuntime.Selector("openDocument:") || item.Action == new ObjCRuntime.Selector("searchForUpdates:"))
            {
                result = (updater.updateInProgress == false && updater.deviceList.Count == 1);
            }

            return result;
        }

        [Action("changeLanguage:")]
        public void changeLanguage(NSMenuItem sender)
        {
            print(sender.Title + sender.ParentItem.Title + sender.ParentItem.HasSubmenu.ToString() + " \n");

            // Any title other than Deutsch selects English. Only the clicked item keeps its check
            // among its siblings.
            string lang = "EN";
            if (sender.Title == "Deutsch") lang = "DE";

            if (sender.ParentItem.HasSubmenu)
            {
                foreach (NSMenuItem item in sender.ParentItem.Submenu.Items)
                {
                    item.State = (item == sender) ? NSCellStateValue.On : NSCellStateValue.Off;
                }
            }
            CultureInfo culture;

            if (lang != null)
            {
                // CreateSpecificCulture turns the neutral codes into specific cultures, for
                // example DE becomes de-DE.
                culture = CultureInfo.CreateSpecificCulture(lang);
            }
            else
            {
                culture = CultureInfo.InvariantCulture;
            }

            // Only the current thread's cultures change, so other threads keep their old culture.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            View.Window.Title = messages.MainTitle;

            // Cocoa reads AppleLanguages at launch, which is why the alert below asks for a
            // restart.
            NSUserDefaults.StandardUserDefaults.SetValueForKey(NSArray.FromStrings(lang), new NSString("AppleLanguages"));
            NSUserDefaults.StandardUserDefaults.Synchronize();

            updateItemsOnscreen();

            NSAlert restartSoon = new NSAlert() {
                AlertStyle = NSAlertStyle.Informational,
                InformativeText = messages.PleaseRestart,
                MessageText = "FYI",

            };
            restartSoon.AddButton("Ok");
            restartSoon.RunModal();
        }


        #endregion

        #region trace console

        /// <summary>
        /// Shows or hides the log and changes the window's content height by the scroll view's
        /// height, then centers the window. Calls must alternate, because two hides in a row shrink
        /// the window twice.
        /// </summary>
        void displayTextConsole(bool display)
        {
            if (display)
            {
                scrollView.Hidden = false;
                var frame = View.Window.Frame;
                frame.Height += scrollView.Frame.Height;
                frame = View.Window.ContentRectFor(frame);
                View.Window.SetContentSize(frame.Size);

            }
            else
            {
                scrollView.Hidden = true;
                var frame = View.Window.Frame;
                frame.Height -= scrollView.Frame.Height;
                frame = View.Window.ContentRectFor(frame);
                View.Window.SetContentSize(frame.Size);
            }

            View.Window.Center();
        }

        /// <summary>
        /// The menu check, the console's visibility and the updater's development flag all follow
        /// the new menu state.
        /// </summary>
        [Action("developmentMode:")]
        void developmentMode(NSMenuItem sender)
        {
            sender.State = sender.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
            displayTextConsole(sender.State == NSCellStateValue.On);
            updater.developmentMode = sender.State == NSCellStateValue.On;
        }

        /// <summary>
        /// InsertText acts like typed input, which a non-editable view ignores, so editing is
        /// allowed only for the insert. Text goes in at the current selection.
        /// </summary>
        void print(string text)
        {
            textView.Editable = true;
            textView.InsertText(new NSString(text));
            textView.Editable = false;
        }

        #endregion

        #region file watch event

        /// <summary>
        /// Each tick starts a new shell and does not wait for it. When the shell exits, its output
        /// is compared with the last hash. A change, or the very first result, stores the new hash
        /// and runs the device scan on the main thread.
        /// </summary>
        void fsWatchTimerEvent(object source)
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sh",
                    Arguments = "-c \"ls -l /dev/tty.* | md5\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            process.Start();
            process.Exited += (sender, e) =>
            {
                string hash = ((Process)sender).StandardOutput.ReadToEnd();
                if (fsTtyHash == null || !hash.Equals(fsTtyHash))
                {
                    fsTtyHash = hash;
                    InvokeOnMainThread(getUSBDevices);
                }
                // Dispose leaves the output stream that was read to its reader
                ((Process)sender).StandardOutput.Dispose();
                ((Process)sender).Dispose();
            };
        }

   
        #endregion


        /// <summary>
        /// ioreg with -a prints the registry tree as an XML property list, and its DOCTYPE is
        /// ignored while parsing. As an async void method, its caller does not wait for it.
        /// </summary>
        async void getUSBDevices()
        {
                Process process = new Process
                {

                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "ioreg",
                        Arguments = "-irtc IOSerialBSDClient -a -x",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = false,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = false
                };
                
                process.Start();
                var settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.Async = true;

                XDocument xml = await XDocument.LoadAsync(XmlReader.Create(process.StandardOutput, settings), LoadOptions.None, CancellationToken.None);
                // The output is read to the end before waiting for exit, so a full output pipe
                // cannot block the child.
                process.WaitForExit();
                process.StandardOutput.Dispose();
                process.Dispose();

            // Every dictionary in the tree whose IOClass equals the serial client class is
            // collected, at any depth.
            PList plist = new PList(xml);
            List<PList> list = new List<PList>();
            plist.searchIORegistry(ref list, "IOClass", "IOSerialBSDClient");

            // remove unwanted class names
            foreach (PList node in list.ToArray())
            {
                // A node is kept only if one of its ancestors carries one of the two accepted
                // registry entry names. The loop runs over an array copy because nodes are removed
                // from list inside it.
                var parent = node.findParentByContent("IORegistryEntryName", "TORVIRIO PLUS");
                if(parent == null) parent = node.findParentByContent("IORegistryEntryName", "TorviRio C4 Device");

                if (parent == null)
                {
                    list.Remove(node);
                }
            }

            List<string> devList = new List<string>();

            foreach (PList item in list)
            {
                print("connected: " + (string)item["IODialinDevice"] + "\n");
                devList.Add(((string)item["IODialinDevice"]).Trim());
            }
            // The list is handed over even when it is empty, so a disconnect reaches the updater
            // as an empty device list.
            if(updater != null) updater.updateUSBDeviceList(devList);
        }

        [Outlet]
        NSImageView image { get; set; }

        [Outlet]
        NSProgressIndicator progressBar { get; set; }

        [Outlet]
        NSScrollView scrollView { get; set; }

        [Outlet]
        NSTextView textView { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (image != null)
            {
                image.Dispose();
                image = null;
            }

            if (progressBar != null)
            {
                progressBar.Dispose();
                progressBar = null;
            }

            if (textView != null)
            {
                textView.Dispose();
                textView = null;
            }

            if (scrollView != null)
            {
                scrollView.Dispose();
                scrollView = null;
            }
        }
    }
}
