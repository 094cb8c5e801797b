using System;
using RoonGoer;
using Foundation;
using AppKit;

namespace RoonGoer
{
	[Register ("MainWindow")]
	public class MainWindow : AppKit.NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow (IntPtr handle) : base (handle)
		{
			// Both native construction paths funnel into the same setup so behaviour does not
			// depend on how the window was created.
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion
	}
}
