/*
 * Keeps two helper executables running from a macOS menu-bar app and shows their combined state in
 * a status menu item. Main takes a per-user lock, sets the process reaper and enters the Cocoa
 * event loop. AppController calls InitMac when the nib loads; InitMac builds the menu and then
 * starts goer on a background thread. goer finds both executables and queues one endless restart
 * loop per process. The loops share _p and allgood under lockobj, and whenever an update resource
 * is found, every child is killed and the app quits to relaunch.
 */
using System;
using System.IO;
using System.Threading;

using OSXUtils;

using Base;
using ApplicationServices = OSXUtils.ApplicationServices;

using Foundation;
using AppKit;

namespace Eldelin
{
	public class App
	{
		/// <summary>
		/// Pause after a child exits before its loop restarts it; done sleeps outside the lock so
		/// the other loop can still report.
		/// </summary>
		private const int RESTART_DELAY_SECONDS = 2;

		/// <summary>
		/// Sizes _p, allgood and paths; slot 0 is the RAATServer executable and slot 1 is LantaLia.
		/// </summary>
		private const int _PROCESSES = 2; // raat server + bridge helper

		/// <summary>
		/// Set by the constructor before the event loop starts, so AppController can reach InitMac
		/// from AwakeFromNib.
		/// </summary>
		public static App Instance;
		/// <summary>
		/// Child handles by slot; done kills, disposes and nulls a slot once its process ends, and
		/// the quit actions kill whatever is still set.
		/// </summary>
		ChildProcess[] _p = new ChildProcess[_PROCESSES];

		private string[] _argv;

		/// <summary>
		/// Created in InitMac; InvokeOnMainThread dispatches through it, so goer must not run
		/// before InitMac.
		/// </summary>
		private StatusMenuHelper _statusHelper;
		NSMenuItem _statusitem;
		NSMenuItem _launchitem;

		[STAThread]
		public static void Main(string[] argv)
		{
			Utils.SetApplicationName("RoonBridge", "RoonBridge");

			// Taken before any GUI or child starts, so a second instance exits with code 9 or 10.
			GetAppLock();

			// Must be set before any ChildProcess starts with EnableProcessReaper.
			ChildProcess.ProcessReaper = new StandaloneProcessReaper();
			DebugBits.Init();
			
			GuiSystemInit();
			// new App runs first, setting Instance before NSApplication.Main loads the nib and
			// AppController needs it.
			GuiSystemRun(new App(argv), argv);
		}

		public App(string[] argv)
		{
			_argv = argv;
			App.Instance = this;
			GuiInit();
		}

		private void Init()
		{
			// IsBackground stops this thread from holding the process open at exit, and keeps file
			// checks off the main thread.
			Thread t = new Thread(goer);
			t.IsBackground = true;
			t.Start();
		}

		private void goer()
		{
			// An update found at startup means relaunching before any child starts.
			if (UpdateExists()) {
				ActionQuitForRelaunch();
				return;
			}

			// Serialises good and done from both loops so allgood and the status text stay
			// consistent.
			object lockobj = new object();
			bool[] allgood = new bool[_PROCESSES];

			InvokeOnMainThread(() => {
				SetStatus("Initializing");
			});

			// One character per slot, 'o' up and '.' down; with allgood = {true, false} the title
			// reads "Not Running (o.)".
			Action status = () => {
				string tmp = "";
				int i = 0;
				bool allRunning = true;

				for ( ; i < allgood.Length; i++) {
					if (!allgood[i]) {
						allRunning = false;
						tmp += ".";
					}
					else {
						tmp += "o";
					}
				}

				if (allRunning && i != 0) {
					InvokeOnMainThread(() => {
						SetStatus("Running");
					});
				}
				else {
					InvokeOnMainThread(() => {
						SetStatus(string.Format("Not Running ({0})", tmp));
					});
				}
			};

			// Runs from each loop's finally, so it runs whether the child exited or starting it
			// threw. Kill and Dispose errors are ignored, and the slot is always nulled.
			Action<int> done = (int which) => {
				lock (lockobj) {
					allgood[which] = false;
					status();
					if (null != _p[which]) {
						try {
							_p[which].Kill();
						}
						catch {
						}
						try {
							_p[which].Dispose();
						}
						catch {
						}
						_p[which] = null;
					}
					if (UpdateExists()) {
						ActionQuitForRelaunch();
					}
				}
				Thread.Sleep(RESTART_DELAY_SECONDS * 1000);
			};

			Action<int> good = (int which) => {
				lock (lockobj) {
					allgood[which] = true;
					status();
				}
			};

			string[] paths = new string[_PROCESSES] {
				FindRAATServer(),
				FindLantaLia(),
			};

			// A missing executable stops all supervision; the number in the status tells which
			// slot (1 or 2) was not found.
			if (null == paths[0]) {
				InvokeOnMainThread(() => {
					SetStatus("Corrupt Build (1)");
				});
				return;
			}
			
			if (null == paths[1]) {
				InvokeOnMainThread(() => {
					SetStatus("Corrupt Build (2)");
				});
				return;
			}

			{
				// Slot 0 loop: the callback marks the slot up for both a new process and a
				// connection to an existing one. The out parameter stores any handle in _p[0] so
				// done and ActionQuit can kill it.
				ThreadPool.QueueUserWorkItem((_) => {
					while (true) {
						int which = 0;
						try {
							RAATServer.ConnectOrStartAndWaitForExit(
								paths[which],
								string.Join(" ", _argv).Trim(),
								(s) => {
									if (RAATStartStatus.ConnectedToExisting == s) {
										good(which);
									}
									else if (RAATStartStatus.StartedProcess == s) {
										good(which);
									}
								},
								out _p[which]);
						}
						catch {
							// empty
						}
						finally {
							done(which);
						}
					}
				});
			}

			{
				ThreadPool.QueueUserWorkItem((_) => {
					while (true) {
						int which = 1;
						try {
							// Stored in _p before Start so done and the quit actions can reach it
							// even if Start throws.
							ChildProcess p = _p[which] = new ChildProcess();
							p.StartInfo.FileName = paths[which];
							string args = string.Join(" ", _argv).Trim();
							if (!string.IsNullOrEmpty(Utils.AppNameModifier)) {
								// Substring(1) drops the modifier's first character; a modifier
								// "Xfoo" appends " -app=foo".
								args = args + " -app=" + Utils.AppNameModifier.Substring(1);
							}
							// Passes console logging modes on to the child.
							if (Debug.IsLogToConsole || Debug.IsColorConsole) {
								if (Debug.IsLogToConsole) {
									args += " -logtoconsole";
								}
								if (Debug.IsColorConsole) {
									args += " -colorconsole";
								}
							}
							p.StartInfo.Arguments = args;
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.EnableProcessReaper = true;
							Debug.WriteInfo("Starting " + paths[which]);
							p.Start();
							// Marked up as soon as Start returns; nothing checks the child's
							// health beyond staying alive.
							good(which);
							// Blocks this pool thread until the child exits; finally then restarts
							// the cycle.
							p.WaitForExit();
						}
						catch {
							// empty
						}
						finally {
							done(which);
						}
					}
				});
			}
		}

		/// <summary>
		/// Kills each live child, ignoring errors, and exits with 0; process exit also ends the
		/// restart loops.
		/// </summary>
		public void ActionQuit()
		{
			for (int i = 0; i < _p.Length; i++) {
				if (null != _p[i]) {
					try {
						_p[i].Kill();
					}
					catch {
					}
				}
			}
			GuiQuit();
			Utils.Exit(0);
		}

		/// <summary>
		/// Same as ActionQuit, but schedules a relaunch before exiting so the update can be
		/// applied.
		/// </summary>
		private void ActionQuitForRelaunch()
		{
			for (int i = 0; i < _p.Length; i++) {
				if (null != _p[i]) {
					try {
						_p[i].Kill();
					}
					catch {
					}
				}
			}
			GuiQuit();
			Restart.RestartAppAfterShutdown();
			Utils.Exit(0);
		}

		private static void GetAppLock()
		{
			int tries = 50;
			string lockdir = "/tmp";
			string lockfile = ".rnbgem";
			string lockpath;
			
			uint uid = Unix.getuid();
			// uid 501 with an empty modifier gives "/tmp/.rnbgem501-", one lock per user and
			// modifier.
			lockpath = Path.Combine(lockdir, lockfile + "" + uid + "-" + Utils.AppNameModifier);
			
			// Pre-decrement from 50 allows 49 attempts 100 ms apart, about 4.9 s; tries reaches 0
			// only if none created the lock.
			while (0 != --tries) {
				bool created;
				if (!Utils.GetLockFile(lockpath, out created)) {
					string msg = "Could not create required lock file";
					Log.WriteError(msg);
					NSAlert.WithMessage("Fatal Error", "OK", null, null, msg).RunModal();
					Utils.Exit(9);
				}
				if (created) {
					// we have exclusive control
					break;
				}
				Thread.Sleep(100);
			}
			if (0 == tries) {
				// we failed
				Log.WriteError("Failed to acquire exclusive lock");
				Utils.Exit(10);
			}
		}

		/// <summary>
		/// Sets a menu title, so background callers must route through InvokeOnMainThread.
		/// </summary>
		public void SetStatus(string msg)
		{
			Console.WriteLine("RoonBridge Status: " + msg);
			_statusitem.Title = "RoonBridge Status: " + msg;
		}

		/// <summary>
		/// Searches the bundled binary, then a nested .app, then a development-tree path;
		/// File.Exists(null) is false, so a null lookup falls through and null is returned if
		/// nothing exists.
		/// </summary>
		private string FindRAATServer()
		{
			string ret = Utils.PathForResource("RAATServer", false);
			if (!File.Exists(ret)) {
				ret = Utils.PathForResource("RAATServer.app/Contents/MacOS/RAATServer", false);
			}
			if (!File.Exists(ret)) {
				/* try something in our development tree */
				ret = Path.Combine(Utils.ApplicationStartupPath, "../../../../../../RAATServer/bin/debug/RAATServer");
			}
			if (!File.Exists(ret)) {
				ret = null;
			}
			return ret;
		}

		/// <summary>
		/// Same search order as FindRAATServer, for LantaLia.
		/// </summary>
		private string FindLantaLia()
		{
			string ret = Utils.PathForResource("LantaLia", false);
			if (!File.Exists(ret)) {
				ret = Utils.PathForResource("LantaLia.app/Contents/MacOS/LantaLia", false);
			}
			if (!File.Exists(ret)) {
				/* try something in our development tree */
				ret = Path.Combine(Utils.ApplicationStartupPath, "../../../../../../LantaLia/bin/debug/LantaLia");
			}
			if (!File.Exists(ret)) {
				ret = null;
			}
			return ret;
		}

		string GetExtraArgs()
		{
			return "";
		}

        /// <summary>
        /// Init runs last because status updates need _statusHelper and _statusitem. Menu selectors
        /// go to _statusHelper, which forwards them to App.
        /// </summary>
        public void InitMac(NSMenu menu)
        {
			if (null == _statusHelper) {
				_statusHelper = new StatusMenuHelper(this);
			}

			NSMenuItem it;
			it = new NSMenuItem("RoonBridge", null, "");
			menu.AddItem(it);
			_statusitem = it;

			menu.AddItem(NSMenuItem.SeparatorItem);

			it = new NSMenuItem("Launch at startup?", new ObjCRuntime.Selector("menuTogglelaunchonstartup:"), "");
            it.Target = _statusHelper;
			// The checkmark starts from the real login-item list.
			it.State = LaunchAtLogin ? NSCellStateValue.On : NSCellStateValue.Off;
			menu.AddItem(it);
			_launchitem = it;

			menu.AddItem(NSMenuItem.SeparatorItem);
			it = new NSMenuItem("Quit", new ObjCRuntime.Selector("menuQuit:"), "");
			it.Target = _statusHelper;
			menu.AddItem(it);

			Init();
		}

		/// <summary>
		/// Session login items are matched by comparing each resolved URL with the main bundle URL.
		/// Setting true appends the bundle at the end; false removes every matching entry. All Core
		/// Foundation references are released in finally.
		/// </summary>
		public static bool LaunchAtLogin
		{
			set {
				IntPtr loginItems = IntPtr.Zero;
				IntPtr newItem = IntPtr.Zero;
				IntPtr bundleUrl = IntPtr.Zero;
				try {
					bundleUrl = OSXUtils.CoreFoundation.CFBundleCopyBundleURL (OSXUtils.CoreFoundation.CFBundleGetMainBundle ());
					loginItems = ApplicationServices.LSSharedFileListCreate (IntPtr.Zero, ApplicationServices.kLSSharedFileListSessionLoginItems, IntPtr.Zero);
					if (value) {
						newItem = ApplicationServices.LSSharedFileListInsertItemURL (loginItems, ApplicationServices.kLSSharedFileListItemLast, IntPtr.Zero, IntPtr.Zero, bundleUrl, IntPtr.Zero, IntPtr.Zero);
					}
					else {
						uint seed;
						using (var loginItemList = new OSXUtils.CFArray (ApplicationServices.LSSharedFileListCopySnapshot (loginItems, out seed), false)) {
							foreach (var obj in loginItemList) {
								IntPtr url = IntPtr.Zero;
								if (ApplicationServices.LSSharedFileListItemResolve (obj, 3u, ref url, IntPtr.Zero) == ApplicationServices.noErr && OSXUtils.CoreFoundation.CFEqual (bundleUrl, url)) {
									ApplicationServices.LSSharedFileListItemRemove (loginItems, obj);
								}
								// Each resolved URL is released whether or not it matched.
								if (url != IntPtr.Zero) {
									OSXUtils.CoreFoundation.CFRelease (url);
								}
							}
						}
					}
				}
				finally {
					OSXUtils.CoreFoundation.CFRelease (bundleUrl);
					OSXUtils.CoreFoundation.CFRelease (loginItems);
					if (newItem != IntPtr.Zero) {
						OSXUtils.CoreFoundation.CFRelease (newItem);
					}
				}
			}
			get {
				IntPtr url = IntPtr.Zero, loginItems = IntPtr.Zero, newItem = IntPtr.Zero, bundleUrl = IntPtr.Zero;
				try {
					bundleUrl = OSXUtils.CoreFoundation.CFBundleCopyBundleURL (OSXUtils.CoreFoundation.CFBundleGetMainBundle ());
					loginItems = ApplicationServices.LSSharedFileListCreate (IntPtr.Zero, ApplicationServices.kLSSharedFileListSessionLoginItems, IntPtr.Zero);
					uint seed;
					using (var loginItemList = new OSXUtils.CFArray (ApplicationServices.LSSharedFileListCopySnapshot (loginItems, out seed), false)) {
						foreach (var obj in loginItemList) {
							if (ApplicationServices.LSSharedFileListItemResolve (obj, 3u, ref url, IntPtr.Zero) == ApplicationServices.noErr && OSXUtils.CoreFoundation.CFEqual (bundleUrl, url)) {
								// url still holds a reference here; finally releases it.
								return true;
							}
							if (url != IntPtr.Zero) {
								OSXUtils.CoreFoundation.CFRelease (url);
								// Reset so finally does not release it a second time.
								url = IntPtr.Zero;
							}
						}
					}
				}
				finally {
					OSXUtils.CoreFoundation.CFRelease (bundleUrl);
					OSXUtils.CoreFoundation.CFRelease (loginItems);
					if (newItem != IntPtr.Zero) {
						OSXUtils.CoreFoundation.CFRelease (newItem);
					}
					if (url != IntPtr.Zero) {
						OSXUtils.CoreFoundation.CFRelease (url);
					}
				}
				return false;
			}
		}

		private void ActionToggleLaunch()
		{
			// Flips from the menu checkmark rather than re-reading the login items.
			var v = (NSCellStateValue.On == _launchitem.State) ? false : true;
			_launchitem.State = v ? NSCellStateValue.On : NSCellStateValue.Off;
			App.LaunchAtLogin = v;
		}

		private bool UpdateExists()
		{
			// goer checks this at startup and after every child exit.
			return Utils.PathForResource("LantaLia.app/update", true) != null;
		}

		public void InvokeOnMainThread(Action a)
		{
			// Queues the action asynchronously; callers on worker threads do not wait for it.
			_statusHelper.BeginInvokeOnMainThread(() => { a(); });
		}

		public void GuiInit()
		{
		}

		public void GuiQuit()
		{
		}

		static void GuiSystemInit()
		{
			NSApplication.Init();
		}
		
		static void GuiSystemRun(App app, string[] argv)
		{
			NSApplication.Main(argv);
		}

		/// <summary>
		/// Objective-C target for the menu items; the exported selectors match those set in
		/// InitMac. The IntPtr constructor serves native-side creation and leaves _app unset.
		/// </summary>
		[Register("StatusMenuHelper")]
		public class StatusMenuHelper : NSObject
		{
			App _app;

			public StatusMenuHelper(IntPtr nativePointer) : base(nativePointer)
			{
			}

			public StatusMenuHelper(App app)
			{
				_app = app;
			}

			[Export("menuQuit:")]
			public void MenuQuit(NSObject sender)
			{
				_app.ActionQuit();
			}

			[Export("menuTogglelaunchonstartup:")]
			public void MenuToggleLaunchOnStartup(NSObject sender)
			{
				_app.ActionToggleLaunch();
			}
		}
	}
}
