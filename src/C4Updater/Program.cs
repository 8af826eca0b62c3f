/*
 * Starts the macOS app through AppKit; on quit, the delegate hands cleanup to the main window's
 * view controller's updater, and skips it when either is missing.
 */
namespace C4Updater
{
	using System.Linq.Expressions;
	using AppKit;
	using Foundation;
	using Common;
	using Common.Properties;
	using System.Net.Http;

	static class MainClass
	{
		static void Main(string[] args)
		{
			// Init must come before Main, which runs the event loop until the app quits.
			NSApplication.Init();
			NSApplication.Main(args);
		}
	}

	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		public AppDelegate()
		{
		}

		public override void DidFinishLaunching(NSNotification notification)
		{
		}

		public override void WillTerminate(NSNotification notification)
		{
			// Ends running c4_diag processes and deletes the downloaded and unpacked update.
			(NSApplication.SharedApplication.MainWindow?.ContentViewController as ViewController)?.updater?.cleanup();
		}

		void ReleaseDesignerOutlets()
		{
		}
	}
}
