/*
 * Window controller for the "MainWindow" nib. Its three constructors share an empty Initialize,
 * and Window returns the base window typed as MainWindow.
 */
using System;
using Foundation;
using AppKit;

namespace RoonGoer
{
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		
		public new MainWindow Window {
			// The cast throws InvalidCastException if the loaded window is not a MainWindow.
			get { return (MainWindow)base.Window; }
		}
	}
}
