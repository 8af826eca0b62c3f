// Stand-in for Xamarin.Mac's Foundation: objects, strings, dictionaries, the bundle, user
// defaults, URLs and the attributes that expose classes and methods to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AppKit;
using CoreGraphics;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        // The name that the host prints for this object's visible changes.
        internal string name;

        public NSObject()
        {
        }

        protected NSObject(nint handle)
        {
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void InvokeOnMainThread(Action action) => Host.Context.Send(_ => action(), null);

        /// <summary>Queues the action for the main thread.</summary>
        public void BeginInvokeOnMainThread(Action action) => Host.Context.Post(_ => action(), null);

        public void Dispose()
        {
        }
    }

    public class NSString : NSObject
    {
        readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        /// <summary>Draws the text into the image that has the focus.</summary>
        public void DrawAtPoint(CGPoint point, NSDictionary attributes) => NSImage.focused?.drawnText.Add(value);

        public override string ToString() => value;
    }

    public class NSArray : NSObject
    {
        internal string[] items;

        public static NSArray FromStrings(params string[] items) => new NSArray { items = items };
    }

    public class NSDictionary : NSObject
    {
        internal readonly Dictionary<string, NSObject> values = new Dictionary<string, NSObject>();

        public NSObject ValueForKey(NSString key) => values.TryGetValue(key.ToString(), out var value) ? value : null;
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public NSDictionary InfoDictionary { get; } = new NSDictionary();
    }

    /// <summary>
    /// The user's settings, kept in a file under the home folder: a line per key, its strings
    /// separated by tabs.
    /// </summary>
    public class NSUserDefaults : NSObject
    {
        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

        readonly Dictionary<string, string[]> values = new Dictionary<string, string[]>();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Preferences", Assembly.GetEntryAssembly().GetName().Name + ".defaults");

        internal void Load()
        {
            values.Clear();
            if (File.Exists(FilePath))
            {
                foreach (var fields in File.ReadAllLines(FilePath).Select(l => l.Split('\t')))
                {
                    values[fields[0]] = fields.Skip(1).ToArray();
                }
            }
        }

        internal string[] StringArrayForKey(string key) => values.TryGetValue(key, out var v) ? v : null;

        public void SetValueForKey(NSObject value, NSString key) =>
            values[key.ToString()] = value is NSArray array ? array.items : new[] { value.ToString() };

        public bool Synchronize()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(v => string.Join("\t", new[] { v.Key }.Concat(v.Value))));
            return true;
        }
    }

    public class NSUrl : NSObject
    {
        readonly string url;

        NSUrl(string url)
        {
            this.url = url;
        }

        /// <summary>A file URL; a folder's URL ends with a slash.</summary>
        public static NSUrl FromFilename(string path) =>
            new NSUrl("file://" + path.TrimEnd('/') + (Directory.Exists(path) ? "/" : ""));

        public string Path => url.Length > "file:///".Length ? url.Substring("file://".Length).TrimEnd('/') : "/";

        public bool HasDirectoryPath => url.EndsWith("/");

        public override string ToString() => url;
    }

    public class NSNotification : NSObject
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector = null)
        {
            Selector = selector;
        }

        public string Selector { get; }
    }

    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector)
        {
        }
    }

    public class OutletAttribute : ExportAttribute
    {
    }
}
