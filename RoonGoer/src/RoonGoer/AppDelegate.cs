/*
 * Empty application delegate registered under "AppDelegate"; it adds no behaviour.
 */
using Foundation;
using AppKit;

namespace RoonGoer
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		#region public Constructors
		
		public AppDelegate ()
		{
		}
		#endregion
	}
}
