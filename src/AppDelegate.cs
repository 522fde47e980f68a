/*
 * Sets up notification handling at launch and quits the app when its last window closes. Delivered
 * notifications are always presented, even while the app is frontmost.
 */
using Foundation;
using System;
using AppKit;

namespace RendaNor
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public AppDelegate()
        {
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            var center = NSUserNotificationCenter.DefaultUserNotificationCenter;
            center.DidDeliverNotification += (s, e) =>
            {
                Console.WriteLine("Notification Delivered");
            };

            center.DidActivateNotification += (s, e) =>
            {
                // Clicking a notification opens the web chat page in the browser. The URL is built
                // from the shared settings at click time, so it uses whatever user, account and
                // system were last saved.
                NSWorkspace.SharedWorkspace.OpenUrls(new[] { NSUrl.FromString($"{Services.Settings.Instance.SystemHttpUrlBase}/v2/chat?joinerId={Services.Settings.Instance.UserId}&accountId={Services.Settings.Instance.AccountId}") }, string.Empty, NSWorkspaceLaunchOptions.Default, NSAppleEventDescriptor.NullDescriptor);
            };

            center.ShouldPresentNotification = (s, e) => true;
        }

        public override void WillTerminate(NSNotification notification)
        {
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return true;
        }
    }
}
