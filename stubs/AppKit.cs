// Stand-ins for the parts of macOS's Xamarin.Mac (Foundation, ObjCRuntime, AppKit) that the
// launcher and the helper call, which can't be had here. The menu bar is the console: a line typed
// on standard input that names a menu item's title clicks it, and the menu is printed after.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

using Base;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public string Name { get; }

        public RegisterAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class ExportAttribute : Attribute
    {
        public string Selector { get; }

        public ExportAttribute(string selector)
        {
            Selector = selector;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSCoder
    {
    }

    public class NSObject : IDisposable
    {
        public NSObject()
        {
        }

        public NSObject(IntPtr handle)
        {
        }

        public virtual void AwakeFromNib()
        {
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            AppKit.NSApplication.MainLoop.Post(action);
        }

        public void Dispose()
        {
        }
    }
}

namespace ObjCRuntime
{
    public class Selector
    {
        public string Name { get; }

        public Selector(string name)
        {
            Name = name;
        }
    }
}

namespace AppKit
{
    using Foundation;
    using ObjCRuntime;

    public enum NSCellStateValue
    {
        Off,
        On,
    }

    public class NSApplication : NSObject
    {
        internal static readonly SynchronizationContextThread MainLoop = new SynchronizationContextThread("main");
        private static readonly List<NSObject> _nib = new List<NSObject>();

        /// <summary>
        /// Makes the calling thread the main thread.
        /// </summary>
        public static void Init()
        {
            SynchronizationContext.SetSynchronizationContext(MainLoop.Context);
        }

        /// <summary>
        /// Loads the main nib, then runs the main loop; clicks come from standard input.
        /// </summary>
        public static void Main(string[] args)
        {
            LoadNib(Utils.PathForResource("MainMenu.xib", false));
            new Thread(ReadClicks) { IsBackground = true }.Start();
            MainLoop.Run();
        }

        /// <summary>
        /// Creates the nib's objects, menus and the entry assembly's [Register]ed classes, sets
        /// their outlets and wakes them.
        /// </summary>
        private static void LoadNib(string path)
        {
            var types = Assembly.GetEntryAssembly().GetTypes().Where(t => t.GetCustomAttribute<RegisterAttribute>() != null)
                .ToDictionary(t => t.GetCustomAttribute<RegisterAttribute>().Name);
            var objects = new Dictionary<string, NSObject>();
            var doc = XDocument.Load(path);
            foreach (var e in doc.Root.Element("objects").Elements())
                objects[(string)e.Attribute("id")] = e.Name == "menu" ? new NSMenu() : (NSObject)Activator.CreateInstance(types[(string)e.Attribute("customClass")]);
            foreach (var outlet in doc.Descendants("outlet"))
            {
                var owner = objects[(string)outlet.Parent.Parent.Attribute("id")];
                owner.GetType().GetProperty((string)outlet.Attribute("property"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .SetValue(owner, objects[(string)outlet.Attribute("destination")]);
            }
            _nib.AddRange(objects.Values);
            foreach (var o in objects.Values)
                o.AwakeFromNib();
        }

        private static void ReadClicks()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var title = line.Trim();
                MainLoop.Post(() => Click(title));
            }
        }

        private static void Click(string title)
        {
            foreach (var menu in NSStatusBar.SystemStatusBar.Items.Select(i => i.Menu).Where(m => m != null))
            {
                foreach (var item in menu.Items.Where(i => i.Title == title && i.Action != null && i.Target != null).ToList())
                {
                    item.Target.GetType().GetMethods()
                        .First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == item.Action.Name)
                        .Invoke(item.Target, new object[] { item });
                    foreach (var i in menu.Items)
                        Console.WriteLine((i.State == NSCellStateValue.On ? "[x] " : "[ ] ") + i.Title);
                }
            }
        }
    }

    public class NSApplicationDelegate : NSObject
    {
    }

    public class NSMenu : NSObject
    {
        internal readonly List<NSMenuItem> Items = new List<NSMenuItem>();

        public void AddItem(NSMenuItem item)
        {
            Items.Add(item);
        }
    }

    public class NSMenuItem : NSObject
    {
        /// <summary>
        /// Unlike AppKit, where this is a true separator that can't be clicked, here it is a plain
        /// item titled "-----".
        /// </summary>
        public static NSMenuItem SeparatorItem => new NSMenuItem("-----", null, "");

        public string Title { get; set; }
        public Selector Action { get; set; }
        public NSObject Target { get; set; }
        public NSCellStateValue State { get; set; }

        /// <summary>
        /// charCode is ignored here; AppKit makes it the item's key equivalent.
        /// </summary>
        public NSMenuItem(string title, Selector action, string charCode)
        {
            Title = title;
            Action = action;
        }
    }

    public class NSStatusBar
    {
        public static readonly NSStatusBar SystemStatusBar = new NSStatusBar();

        internal readonly List<NSStatusItem> Items = new List<NSStatusItem>();

        public NSStatusItem CreateStatusItem(double length)
        {
            var item = new NSStatusItem();
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSMenu Menu { get; set; }
        public NSImage Image { get; set; }
        public bool HighlightMode { get; set; }
    }

    public class NSImage : NSObject
    {
        public bool Template { get; set; }

        /// <summary>
        /// The PNG of that name among the resources; null when there is none.
        /// </summary>
        public static NSImage ImageNamed(string name)
        {
            return Utils.PathForResource(name + ".png", true) == null ? null : new NSImage();
        }
    }

    public class NSAlert : NSObject
    {
        private string _text;

        public static NSAlert WithMessage(string message, string defaultButton, string alternateButton, string otherButton, string full)
        {
            return new NSAlert { _text = message + ": " + full };
        }

        /// <summary>
        /// Here it prints the text and returns 1 at once; AppKit shows the alert and blocks until a
        /// button is pressed, returning which one.
        /// </summary>
        public long RunModal()
        {
            Console.WriteLine(_text);
            return 1;
        }
    }

    public class NSWindow : NSObject
    {
        public NSWindow(IntPtr handle) : base(handle)
        {
        }

        public NSWindow(NSCoder coder)
        {
        }
    }

    public class NSWindowController : NSObject
    {
        public NSWindow Window { get; set; }

        public NSWindowController(IntPtr handle) : base(handle)
        {
        }

        public NSWindowController(NSCoder coder)
        {
        }

        public NSWindowController(string windowNibName)
        {
        }
    }
}
