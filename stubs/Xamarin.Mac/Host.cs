// Stand-in for macOS itself: the main thread's run loop, the program's start from Info.plist and
// its storyboard, and the user, whose input lines are menu titles, alert buttons and paths.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    internal static class Host
    {
        // Work for the main thread (Action), input lines (string) and the end of input.
        static readonly BlockingCollection<object> queue = new BlockingCollection<object>();
        static readonly object endOfInput = new object();
        static readonly Stack<ModalSession> modals = new Stack<ModalSession>();
        static Thread mainThread;
        static bool reading;

        internal static readonly List<NSAlert> Sheets = new List<NSAlert>();

        internal static SynchronizationContext Context { get; } = new MainLoopContext();

        class ModalSession
        {
            public NSWindow Window;
            public nint? Response;
        }

        class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => queue.Add((Action)(() => d(state)));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == mainThread)
                {
                    d(state);
                    return;
                }
                ExceptionDispatchInfo error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ =>
                    {
                        try { d(state); }
                        catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                        finally { done.Set(); }
                    }, null);
                    done.Wait();
                }
                error?.Throw();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        internal static void Init()
        {
            mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
            if (!reading)
            {
                reading = true;
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null) queue.Add(line.Trim());
                    queue.Add(endOfInput);
                }) { IsBackground = true }.Start();
            }

            // As macOS does, the program starts in the first of the user's chosen languages.
            NSUserDefaults.StandardUserDefaults.Load();
            var languages = NSUserDefaults.StandardUserDefaults.StringArrayForKey("AppleLanguages");
            if (languages != null && languages.Length > 0)
            {
                var culture = CultureInfo.CreateSpecificCulture(languages[0]);
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
            }
        }

        internal static void Print(string name, string what) => Console.WriteLine("[" + name + "] " + what.Replace("\n", "\\n"));

        internal static void Print(NSObject o, string what) => Print(o.name ?? o.GetType().Name, what);

        /// <summary>Runs main-thread work and hands each input line on, until done says so.</summary>
        static void Run(Action<string> onLine, Func<bool> done)
        {
            while (!done())
            {
                object item = queue.Take();
                if (item is Action work) work();
                else if (item == endOfInput) NSApplication.SharedApplication.Terminate(null);
                else onLine((string)item);
            }
        }

        internal static NSWindow ModalWindow => modals.Count > 0 ? modals.Peek().Window : null;

        /// <summary>
        /// A modal loop: main-thread work goes on while each line is offered to answer, until it
        /// gives a response or the loop is stopped.
        /// </summary>
        internal static nint RunModal(NSWindow window, Func<string, nint?> answer)
        {
            var session = new ModalSession { Window = window };
            modals.Push(session);
            Run(line => session.Response = answer(line), () => session.Response != null);
            modals.Pop();
            return session.Response.Value;
        }

        internal static void StopModal(nint response)
        {
            if (modals.Count > 0) modals.Peek().Response = response;
        }

        internal static void CloseSheet(NSWindow sheet)
        {
            if (Sheets.RemoveAll(a => a.Window == sheet) > 0) Print(sheet, "closed");
        }

        internal static void Main()
        {
            var app = NSApplication.SharedApplication;
            var info = NSBundle.MainBundle.InfoDictionary.values;
            var plist = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Info.plist")).Root.Element("dict").Elements().ToList();
            // Every Info.plist value becomes an NSString of its element's text, read as
            // alternating key and value elements; macOS keeps arrays, numbers and booleans as
            // their own types.
            for (int i = 0; i + 1 < plist.Count; i += 2) info[plist[i].Value] = new NSString(plist[i + 1].Value);

            var storyboard = XDocument.Load(Path.Combine(AppContext.BaseDirectory, info["NSMainStoryboardFile"] + ".storyboard")).Root;
            var elements = storyboard.Descendants().Where(e => e.Attribute("id") != null).ToDictionary(e => (string)e.Attribute("id"));

            var application = storyboard.Descendants("application").First();
            app.MainMenu = Menu(application.Elements("menu").First());
            var delegateId = Outlets(application).First(o => o.Property == "delegate").Destination;
            app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(Registered((string)elements[delegateId].Attribute("customClass")));

            var windowController = elements[(string)storyboard.Attribute("initialViewController")];
            var windowElement = windowController.Element("window");
            var window = new NSWindow { name = "window", Frame = Rect(windowElement, "contentRect"), title = (string)windowElement.Attribute("title") };
            var controllerElement = elements[(string)windowController.Descendants("segue").First().Attribute("destination")];
            var controller = (NSViewController)Activator.CreateInstance(Registered((string)controllerElement.Attribute("customClass")), (nint)0);
            var views = new Dictionary<string, NSView>();
            controller.View = View(controllerElement.Element("view"), views);
            controller.View.window = window;
            foreach (var outlet in Outlets(controllerElement))
            {
                var view = views[outlet.Destination];
                view.name = outlet.Property;
                controller.GetType().GetProperty(outlet.Property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(controller, view);
            }
            window.ContentViewController = controller;
            app.MainWindow = window;

            app.Delegate.DidFinishLaunching(new NSNotification());
            controller.ViewDidLoad();
            controller.ViewDidAppear();
            Run(Dispatch, () => false);
        }

        static Type Registered(string name) => Assembly.GetEntryAssembly().GetTypes()
            .First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name);

        static IEnumerable<(string Property, string Destination)> Outlets(XElement owner) =>
            owner.Elements("connections").Elements("outlet").Select(o => ((string)o.Attribute("property"), (string)o.Attribute("destination")));

        static CGRect Rect(XElement owner, string key)
        {
            var r = owner.Elements("rect").First(e => (string)e.Attribute("key") == key);
            double Value(string name) => double.Parse((string)r.Attribute(name), CultureInfo.InvariantCulture);
            return new CGRect(Value("x"), Value("y"), Value("width"), Value("height"));
        }

        static NSMenu Menu(XElement element)
        {
            var menu = new NSMenu { name = (string)element.Attribute("title") };
            foreach (var itemElement in element.Element("items").Elements("menuItem"))
            {
                var item = new NSMenuItem { Title = (string)itemElement.Attribute("title"), Tag = (int?)itemElement.Attribute("tag") ?? 0 };
                var action = itemElement.Elements("connections").Elements("action").FirstOrDefault();
                if (action != null) item.Action = new Selector((string)action.Attribute("selector"));
                menu.items.Add(item);
                var submenu = itemElement.Element("menu");
                if (submenu != null) item.Submenu = Menu(submenu);
            }
            return menu;
        }

        static NSView View(XElement element, Dictionary<string, NSView> views)
        {
            NSView view;
            switch (element.Name.LocalName)
            {
                case "imageView":
                    view = new NSImageView { image = NSImage.ImageNamed((string)element.Element("imageCell")?.Attribute("image")) };
                    break;
                case "progressIndicator":
                    view = new NSProgressIndicator { maxValue = (double?)element.Attribute("maxValue") ?? 100 };
                    break;
                case "scrollView":
                    view = new NSScrollView();
                    break;
                case "textView":
                    view = new NSTextView();
                    break;
                // Elements of any other kind become plain NSViews, unlike a storyboard loaded by
                // AppKit, which creates each view's own class.
                default:
                    view = new NSView();
                    break;
            }
            view.name = element.Name.LocalName;
            view.Frame = Rect(element, "frame");
            view.hidden = (string)element.Attribute("hidden") == "YES";
            views[(string)element.Attribute("id")] = view;
            foreach (var child in element.Elements("subviews").Elements().Concat(element.Elements("clipView")))
            {
                View(child, views).superview = view;
            }
            return view;
        }

        /// <summary>
        /// A line at the top level: a button of an open sheet, else the title of a menu item whose
        /// action goes to the first of view controller, app delegate and application that has it.
        /// </summary>
        static void Dispatch(string line)
        {
            var sheet = Sheets.Find(a => a.buttons.Contains(line));
            if (sheet != null)
            {
                CloseSheet(sheet.Window);
                return;
            }

            var app = NSApplication.SharedApplication;
            var item = Items(app.MainMenu).FirstOrDefault(i => i.Title?.TrimEnd('…') == line.TrimEnd('…', '.'));
            if (item == null || item.Action == null)
            {
                Print(line, item == null ? "no such menu item" : "has no action");
                return;
            }

            var controller = app.MainWindow.ContentViewController;
            // Only the view controller is asked to validate, whichever target then takes the
            // action, whereas AppKit asks the target that would receive it.
            if (Send(controller, "validateUserInterfaceItem:", item, out var valid) && !(bool)valid)
            {
                Print(line, "disabled");
                return;
            }
            // The app delegate is tried before the application itself, whereas AppKit's action
            // lookup reaches the application object before its delegate.
            foreach (var target in new NSObject[] { controller, app.Delegate, app })
            {
                if (Send(target, item.Action.Name, item, out _)) return;
            }
            Print(line, "no target for " + item.Action.Name);
        }

        static IEnumerable<NSMenuItem> Items(NSMenu menu) =>
            menu.items.SelectMany(i => i.HasSubmenu ? new[] { i }.Concat(Items(i.Submenu)) : new[] { i });

        static bool Send(NSObject target, string selector, NSMenuItem item, out object result)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.GetCustomAttributes<ExportAttribute>().Any(a => a.Selector == selector));
                if (method != null)
                {
                    result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, new object[] { item }, null);
                    return true;
                }
            }
            result = null;
            return false;
        }
    }
}
