/*
 * Runs the main window. Whenever the shared settings change it drops the current chat session, and
 * if an account and user are set it checks the app version against the server and opens a joiner
 * connection. JoinerClient events are marshalled to the main thread, where they add, update or
 * remove ChatViewModel entries in Datasource.Data and reload the collection view. Missing account
 * settings, or an unsupported version when the user picks Settings, lead to the settings sheet
 * through SettingsSegue.
 */
using System;
using System.Net;
using System.Threading;
using AppKit;
using CoreGraphics;
using RendaNor.Services;
using RendaNor.Views;
using RendaNor.ViewModels;
using Foundation;
using System.Json;

namespace RendaNor
{
    public partial class ViewController : NSViewController
    {
        private string _name;
        /// <summary>
        /// Cancelled to end the previous connection when StartClient runs again.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        private JoinerClient _client;

        public ViewController(IntPtr handle) : base(handle)
        {
        }

        public ChatDataSource Datasource { get; set; }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            // Do any additional setup after loading the view.
            ConfigureCollectionView();

            Datasource = new ChatDataSource(this, ChatCollection);

            // Every settings change restarts the client, so saving the settings sheet reconnects
            // with the new account and system.
            Settings.Instance.Changed += (e, a) => StartClient();
            StartClient();
        }

        private void StartClient()
        {
            // Only the old token is cancelled; _client keeps the old instance until it is replaced
            // below.
            if (_client != null)
            {
                _tokenSource.Cancel();
            }

            // The old session's toasts are withdrawn before the list is emptied, since afterwards
            // nothing here refers to them.
            foreach (var d in Datasource.Data)
                d.RemoveToast();

            Datasource.Data.Clear();
            ChatCollection.ReloadData();

            // A zero account or user id means settings were never completed, so the else branch
            // opens the settings sheet.
            if (Services.Settings.Instance.AccountId != 0 && Services.Settings.Instance.UserId != 0)
            {
                Name = Services.Settings.Instance.Name;
                WelcomeTextField.Hidden = NameTextField.Hidden = false;
                NameTextField.ToolTip = Services.Settings.Instance.AccountName;

                // The version manifest is fetched synchronously, before any connection is made.
                string json;
                using (var client = new WebClient())
                    json = client.DownloadString($"{Services.Settings.Instance.SystemHttpUrlBase}/v2/thickClient/mac.json");

                var versionInfo = JsonValue.Parse(json) as JsonObject;

                var minSupportedVersion = (string)versionInfo["minSupportedVersion"];
                var shortVersion = (string)NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString");
                var bundleVersion = (string)NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion");
                var version = Version.Parse($"{shortVersion}.{bundleVersion}.0");

                if (Version.Parse(minSupportedVersion) > version)
                {
                    var alert = new NSAlert()
                    {
                        AlertStyle = NSAlertStyle.Warning,
                        InformativeText = "Your version is not supported.  Please download a new version.",
                        MessageText = "Version not supported"
                    };

                    alert.AddButton("Download");
                    alert.AddButton("Settings");
                    // RunModal returns 1000 for the first added button and 1001 for the second,
                    // here Download and Settings.
                    switch ((int)alert.RunModal())
                    {
                        case 1000:
                            NSWorkspace.SharedWorkspace.OpenUrls(new[] { NSUrl.FromString((string)versionInfo["suggestedVersionUrl"]) }, string.Empty, NSWorkspaceLaunchOptions.Default, NSAppleEventDescriptor.NullDescriptor);
                            // After the download page opens, the app quits.
                            NSApplication.SharedApplication.Terminate(NSWorkspace.SharedWorkspace);
                            break;

                        case 1001:
                            PerformSegue("SettingsSegue", this);
                            break;
                    }
                    // Whichever button is chosen, no connection is made while the version is below
                    // the minimum.
                    return;
                }

                // Being below only the suggested version just offers an update. Choosing No
                // returns 1000, so execution falls through and connects.
                if (Version.Parse((string)versionInfo["suggestedVersion"]) > version)
                {
                    var alert = new NSAlert()
                    {
                        AlertStyle = NSAlertStyle.Informational,
                        InformativeText = "A new version is available.  Would you like to download the new version?",
                        MessageText = "New version"
                    };

                    alert.AddButton("No");
                    alert.AddButton("Yes");
                    switch ((int)alert.RunModal())
                    {
                        case 1001:
                            NSWorkspace.SharedWorkspace.OpenUrls(new[] { NSUrl.FromString((string)versionInfo["suggestedVersionUrl"]) }, string.Empty, NSWorkspaceLaunchOptions.Default, NSAppleEventDescriptor.NullDescriptor);
                            NSApplication.SharedApplication.Terminate(NSWorkspace.SharedWorkspace);
                            return;
                    }
                }

                // The chat connection uses the WebSocket base, while the version check above uses
                // the HTTP base.
                _client = new JoinerClient($"{Services.Settings.Instance.SystemWsUrlBase}/v2/chat", Services.Settings.Instance.AccountId, Services.Settings.Instance.UserId);
                _client.ChatClosed += _client_ChatClosed;
                _client.ChatCreated += _client_ChatCreated;
                _client.ChatUpdated += _client_ChatUpdated;
                _client.TextMessageReceived += _client_TextMessageReceived;
                _tokenSource = new CancellationTokenSource();
                _client.Connect(_tokenSource.Token);
            }
            else
            {
                PerformSegue("SettingsSegue", this);
                WelcomeTextField.Hidden = NameTextField.Hidden = true;
            }
        }

        /// <summary>
        /// Exported for key-value observing. WillChangeValue and DidChangeValue notify observers
        /// only when the value actually changes.
        /// </summary>
        [Export("Name")]
        public string Name
        {
            get => _name;
            private set
            {
                if (_name != value)
                {
                    WillChangeValue(nameof(Name));
                    _name = value;
                    DidChangeValue(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Passes the message to every chat with that id, and ignores ids that are not in the list.
        /// </summary>
        private void _client_TextMessageReceived(JoinerClient sender, int chatId, int messageId, DateTime timestamp, JoinerClient.SenderType senderType, string joinerName, string message)
        {
            InvokeOnMainThread(() =>
            {
                foreach (var c in Datasource.Data)
                {
                    if (c.Id == chatId)
                    {
                        c.TextMessageReceived(messageId, timestamp, senderType, joinerName, message);
                    }
                }
            });
        }

        private void _client_ChatUpdated(JoinerClient sender, int chatId, string name, string email, string phone, string department, string notes)
        {
            InvokeOnMainThread(() =>
            {
                foreach (var c in Datasource.Data)
                {
                    if (c.Id == chatId)
                    {
                        var hasData = false;
                        // A name equal to "visitor" in any letter case counts as no name. A toast
                        // is sent only if the name, email or phone brings data.
                        if (name != null && name.ToLower() != "visitor")
                        {
                            hasData = true;
                            c.Name = name;
                        }
                        if (email != null)
                        {
                            hasData = true;
                            c.Email = email;
                        }
                        if (phone != null)
                        {
                            hasData = true;
                            c.Phone = phone;
                        }

                        if (hasData)
                        {
                            c.SendToast();
                        }
                        // The handler ends after the first chat with a matching id.
                        return;
                    }
                }
            });
        }

        private void _client_ChatCreated(JoinerClient sender, int chatId)
        {
            // Data is changed on the main thread only, where it is also read.
            InvokeOnMainThread(() =>
            {
                // Events from a client replaced by a restart are dropped.
                if (sender == _client)
                {
                    foreach (var d in Datasource.Data)
                    {
                        if (d.Id == chatId)
                        {
                            // A repeated create for an id already in the list is ignored.
                            return;
                        }
                    }

                    var chat = new ChatViewModel(Datasource) { Id = chatId };
                    Datasource.Data.Add(chat);

                    ChatCollection.ReloadData();
                    chat.SendToast();
                }
            });
        }

        private void _client_ChatClosed(JoinerClient sender, int chatId)
        {
            InvokeOnMainThread(() =>
            {
                foreach (var d in Datasource.Data)
                {
                    if (d.Id == chatId)
                    {
                        // The break right after removal ends the enumeration, which would
                        // otherwise throw because the list changed.
                        Datasource.Data.Remove(d);

                        ChatCollection.ReloadData();
                        d.RemoveToast();
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Configures the CollectionView, layout, and ItemPrototype.
        /// </summary>
        private void ConfigureCollectionView()
        {
            // Items are created as ChatItemController under the identifier ChatCell, which
            // ChatDataSource's GetItem requests.
            ChatCollection.RegisterClassForItem(typeof(ChatItemController), "ChatCell");

            var cellLayout = new NSCollectionViewFlowLayout();
            // Tiles are 194 by 104 points with 10 point gaps, and the right inset is 20 against 10
            // on the other sides.
            cellLayout.ItemSize = new CGSize(194, 104);
            cellLayout.SectionInset = new NSEdgeInsets(10, 10, 10, 20);
            cellLayout.MinimumInteritemSpacing = 10;
            cellLayout.MinimumLineSpacing = 10;

            ChatCollection.WantsLayer = true;

            ChatCollection.CollectionViewLayout = cellLayout;
            ChatCollection.Delegate = new CollectionViewDelegate();
        }

        /// <summary>
        /// Selecting any tile opens the web chat page for the current user and account, whichever
        /// tile was chosen. Deselection does nothing.
        /// </summary>
        public class CollectionViewDelegate : NSCollectionViewDelegateFlowLayout
        {
            public override void ItemsSelected(NSCollectionView collectionView, NSSet indexPaths)
            {
                NSWorkspace.SharedWorkspace.OpenUrls(new[] { NSUrl.FromString($"{Services.Settings.Instance.SystemHttpUrlBase}/v2/chat?joinerId={Services.Settings.Instance.UserId}&accountId={Services.Settings.Instance.AccountId}") }, string.Empty, NSWorkspaceLaunchOptions.Default, NSAppleEventDescriptor.NullDescriptor);
            }

            public override void ItemsDeselected(NSCollectionView collectionView, NSSet indexPaths)
            {
            }
        }
    }
}
