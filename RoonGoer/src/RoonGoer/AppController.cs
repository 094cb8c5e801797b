/*
 * Owns the menu-bar item: when the nib loads, it makes a 30-point status item with the template
 * image "mac-menu" and the nib's menu. It then passes that menu to App.InitMac, which fills it and
 * starts supervision.
 */
using Foundation;
using AppKit;

namespace RoonGoer
{
	[Register ("AppController")]
	public class AppController : NSObject
	{
		[Outlet]
		NSMenu statusMenu { get; set; }
		NSStatusItem statusItem;

        public AppController ()
		{
		}

		public override void AwakeFromNib ()
		{
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem (30);
			statusItem.Menu = statusMenu;
            statusItem.Image = NSImage.ImageNamed ("mac-menu");
            // A template image lets the system tint it for light and dark menu bars.
            statusItem.Image.Template = true;
			statusItem.HighlightMode = true;

			Eldelin.App.Instance.InitMac (statusMenu);
		}

		void ReleaseDesignerOutlets ()
		{
			if (statusMenu != null) {
				statusMenu.Dispose ();
				statusMenu = null;
			}
		}
	}
}
