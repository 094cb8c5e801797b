// Stand-ins for macOS's Core Foundation run loop and login items, which can't be had here. The
// objects they name are kept in a table behind plain handles; the session's login items are a
// file, one URL a line, in the user's application data (XDG_CONFIG_HOME here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Base;

namespace OSXUtils
{
    public static class RunLoopHelper
    {
        public static bool ApplicationWillSpinMainRunLoop { get; set; }
    }

    public static class CoreFoundation
    {
        private static readonly Dictionary<IntPtr, object> _objects = new Dictionary<IntPtr, object>();
        private static int _next;

        internal static IntPtr Retain(object o)
        {
            lock (_objects)
            {
                var handle = new IntPtr(++_next);
                _objects[handle] = o;
                return handle;
            }
        }

        internal static object Get(IntPtr handle)
        {
            lock (_objects)
            {
                object o;
                _objects.TryGetValue(handle, out o);
                return o;
            }
        }

        public static IntPtr CFBundleGetMainBundle()
        {
            return Retain(Utils.ApplicationStartupPath);
        }

        public static IntPtr CFBundleCopyBundleURL(IntPtr bundle)
        {
            return Retain(new Uri((string)Get(bundle)).AbsoluteUri);
        }

        public static bool CFEqual(IntPtr a, IntPtr b)
        {
            return Equals(Get(a), Get(b));
        }

        public static void CFRelease(IntPtr handle)
        {
            lock (_objects)
                _objects.Remove(handle);
        }

        /// <summary>
        /// Runs the main loop that NSApplication.Init set up.
        /// </summary>
        public static void CFRunLoopRun()
        {
            AppKit.NSApplication.MainLoop.Run();
        }
    }

    public static class ApplicationServices
    {
        public const int noErr = 0;

        public static readonly IntPtr kLSSharedFileListSessionLoginItems = CoreFoundation.Retain("LoginItems");
        public static readonly IntPtr kLSSharedFileListItemLast = CoreFoundation.Retain("last");

        private static string ListPath(IntPtr list)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), (string)CoreFoundation.Get(list));
        }

        public static IntPtr LSSharedFileListCreate(IntPtr allocator, IntPtr listType, IntPtr options)
        {
            return CoreFoundation.Retain(CoreFoundation.Get(listType));
        }

        public static IntPtr LSSharedFileListInsertItemURL(IntPtr list, IntPtr after, IntPtr name, IntPtr icon, IntPtr url, IntPtr properties, IntPtr propertiesToClear)
        {
            var path = ListPath(list);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllLines(path, new[] { (string)CoreFoundation.Get(url) });
            return CoreFoundation.Retain(CoreFoundation.Get(url));
        }

        public static IntPtr LSSharedFileListCopySnapshot(IntPtr list, out uint seed)
        {
            // The seed is always 0 here; Launch Services gives one that changes as the list
            // changes.
            seed = 0;
            var path = ListPath(list);
            var urls = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            return CoreFoundation.Retain(urls.Select(u => CoreFoundation.Retain(u)).ToList());
        }

        /// <summary>
        /// Here flags are ignored and it never fails; Launch Services can fail to resolve an item
        /// and return an error.
        /// </summary>
        public static int LSSharedFileListItemResolve(IntPtr item, uint flags, ref IntPtr url, IntPtr error)
        {
            url = CoreFoundation.Retain(CoreFoundation.Get(item));
            return noErr;
        }

        public static int LSSharedFileListItemRemove(IntPtr list, IntPtr item)
        {
            var path = ListPath(list);
            File.WriteAllLines(path, File.ReadAllLines(path).Where(u => u != (string)CoreFoundation.Get(item)));
            return noErr;
        }
    }

    public class CFArray : IEnumerable<IntPtr>, IDisposable
    {
        private readonly IntPtr _handle;

        public CFArray(IntPtr handle, bool owns)
        {
            _handle = handle;
        }

        public IEnumerator<IntPtr> GetEnumerator()
        {
            return ((List<IntPtr>)CoreFoundation.Get(_handle)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            CoreFoundation.CFRelease(_handle);
        }
    }
}
