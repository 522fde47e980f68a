/*
 * Drives the settings sheet. The user enters an email, the app looks up that email's accounts on
 * the chosen system, and Save writes the picked account, user and system endpoints into the shared
 * settings. The lookup runs on a background task and hands its results to the main thread. There
 * it refills the account dropdown and the parallel _accounts list together, so a dropdown index
 * picks the matching tuple at save time. Save also relies on SystemDropdown's index matching
 * SYSTEMS, because that dropdown is filled from SYSTEMS in order. StringDataSource is the
 * list-backed combo box source both dropdowns use.
 */
using AppKit;
using RendaNor.Services;
using RendaNor.Views;
using Foundation;
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using System.Net;

namespace RendaNor
{
    public partial class SettingsController : NSViewController
    {
        /// <summary>
        /// Known systems, in dropdown order. Each has an HTTP base for REST calls and a WebSocket
        /// base for the chat connection, and SystemDropdown index n means SYSTEMS[n].
        /// </summary>
        private static readonly List<(string Name, string HttpUrlBase, string WsUrlBase)> SYSTEMS = new List<(string Name, string HttpUrlBase, string WsUrlBase)>()
        {
            ("Live", "https://livejoin.chatservice.example", "wss://livejoin.chatservice.example"),
            ("Staging", "https://livejoin.chatservice.example:1433", "wss://livejoin.chatservice.example:1433"),
            ("Dev", "http://localhost:5001", "ws://localhost:5001")
        };
        /// <summary>
        /// Label shown in the system field when the stored system name is null.
        /// </summary>
        private static string SYSTEM_DEFAULT = "Live";

        private readonly StringDataSource _accountDataSource = new StringDataSource();
        private readonly StringDataSource _systemDataSource = new StringDataSource();
        private readonly List<(int AccountId, string AccountName, int UserId, string Name)> _accounts = new List<(int AccountId, string AccountName, int UserId, string Name)>();
        public SettingsController(IntPtr handle)
            : base(handle)
        {

            // Fills the system dropdown once, in SYSTEMS order, so dropdown and list indexes
            // agree.
            foreach (string name in SYSTEMS.Select(z => z.Name))
            {
                _systemDataSource.Add(name);
            }
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            Title = "Settings";
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            AccountName = Services.Settings.Instance.AccountName;
            EmailAddress = Services.Settings.Instance.Email;
            SystemName = Services.Settings.Instance.SystemName;

            AccountDropdown.UsesDataSource = true;
            AccountDropdown.DataSource = _accountDataSource;

            SystemDropdown.UsesDataSource = true;
            SystemDropdown.DataSource = _systemDataSource;
            // A null stored name reads back here as SYSTEM_DEFAULT, so it still finds that entry's
            // index. A name absent from SYSTEMS gives -1.
            SystemDropdown.SelectItem(_systemDataSource.IndexOf(SystemName));
        }

        public string EmailAddress
        {
            get => Email.StringValue;
            // Null becomes an empty string, so later reads such as the Contains checks never see
            // null.
            set => Email.StringValue = value ?? string.Empty;
        }

        public string AccountName
        {
            get => Account.StringValue;
            set => Account.StringValue = value ?? string.Empty;
        }

        public string SystemName
        {
            get => System.StringValue;
            set => System.StringValue = value ?? SYSTEM_DEFAULT;
        }

        partial void EmailCheck_Clicked(NSObject sender)
        {
            // Field values are captured on the main thread before the task starts, so the
            // background code does not read the controls.
            var emailAddress = EmailAddress;
            var systemName = SystemName;

            global::System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Queries the chosen system for accounts tied to this email, with the address
                    // escaped for the query string. A network failure, a parse or cast error, or a
                    // system name missing from SYSTEMS all throw into the catch below.
                    var json = JsonValue.Parse(new WebClient().DownloadString($"{SYSTEMS.First(z => z.Name == systemName).HttpUrlBase}/v2/chat/joiners?email={Uri.EscapeDataString(emailAddress ?? string.Empty)}")) as JsonObject;
                    // Flattens accounts and their users into one tuple per user whose
                    // isDirectChatUser is true. An account with two such users yields two entries
                    // with the same account name.
                    var accounts = (from a in (JsonArray)json["accounts"]
                                    from u in (JsonArray)((JsonObject)a)["users"]
                                    where (bool)((JsonObject)u)["isDirectChatUser"]
                                    select (accountId: (int)((JsonObject)a)["id"], accountName: (string)((JsonObject)a)["accountName"], userId: (int)((JsonObject)u)["id"], name: (string)((JsonObject)u)["name"])).ToList();

                    InvokeOnMainThread(() =>
                    {
                        // Both lists are refilled in step, on the main thread where the combo box
                        // reads them, so dropdown index n is _accounts[n].
                        _accounts.Clear();
                        _accountDataSource.Clear();
                        foreach (var a in accounts)
                        {
                            _accountDataSource.Add(a.accountName);
                            _accounts.Add(a);
                        }

                        // With no match only the email part stays visible. With one match the
                        // account shows as a plain label, and with several the dropdown is shown
                        // to choose from.
                        switch (_accounts.Count)
                        {
                            case 0:
                                NonEmailSettings.Hidden = true;
                                SaveButton.Hidden = true;
                                break;
                            case 1:
                                NonEmailSettings.Hidden = false;
                                Account.Hidden = false;
                                Account.StringValue = _accounts[0].AccountName;
                                AccountDropdown.Hidden = true;
                                SaveButton.Hidden = false;
                                break;
                            default:
                                NonEmailSettings.Hidden = false;
                                Account.Hidden = true;
                                AccountDropdown.Hidden = false;
                                SaveButton.Hidden = false;
                                break;
                        }

                        // The system dropdown is shown only for emails containing one of two fixed
                        // substrings. For every other email the system stays a read-only label.
                        if (EmailAddress.Contains("jdoe") || EmailAddress.Contains("rroe"))
                        {
                            System.Hidden = true;
                            SystemDropdown.Hidden = false;
                        }
                        else
                        {
                            System.Hidden = false;
                            SystemDropdown.Hidden = true;
                        }

                        // Finds the name in the Account field so that account stays selected after
                        // reload. With one match Account was just set to that name, so i is 0; a
                        // name not in the list gives -1 and selects nothing.
                        int i = _accountDataSource.IndexOf(AccountName);

                        AccountDropdown.ReloadData();
                        if (i >= 0)
                        {
                            AccountDropdown.SelectItem(i);
                        }
                    });
                }
                catch
                {
                    // On failure the lists keep their previous entries, but the account settings
                    // and Save are hidden.
                    InvokeOnMainThread(() =>
                    {
                        AccountDropdown.ReloadData();
                        NonEmailSettings.Hidden = true;
                        SaveButton.Hidden = true;
                    });
                }
            });
        }

        partial void Save_Clicked(NSObject sender)
        {
            // With no account or no system picked there is nothing to save, and the sheet stays
            // open.
            if (AccountDropdown.SelectedIndex < 0 || SystemDropdown.SelectedIndex < 0)
                return;

            // The eight assignments sit between StartUpdate and EndUpdate. The finally block makes
            // sure EndUpdate runs even if an assignment throws.
            Services.Settings.Instance.StartUpdate();
            try
            {
                var n = (int)AccountDropdown.SelectedIndex;

                Services.Settings.Instance.AccountId = _accounts[n].AccountId;
                Services.Settings.Instance.AccountName = _accounts[n].AccountName;
                Services.Settings.Instance.Email = EmailAddress;
                Services.Settings.Instance.Name = _accounts[n].Name;
                // All three system values come from the same SYSTEMS entry, chosen by the dropdown
                // index.
                Services.Settings.Instance.SystemHttpUrlBase = SYSTEMS[(int)SystemDropdown.SelectedIndex].HttpUrlBase;
                Services.Settings.Instance.SystemName = SYSTEMS[(int)SystemDropdown.SelectedIndex].Name;
                Services.Settings.Instance.SystemWsUrlBase = SYSTEMS[(int)SystemDropdown.SelectedIndex].WsUrlBase;
                Services.Settings.Instance.UserId = _accounts[n].UserId;
            }
            finally
            {
                Services.Settings.Instance.EndUpdate();
            }

            View.Window.Close();
        }

        partial void Cancel_Clicked(NSObject sender)
        {
            View.Window.Close();
        }
    }

    /// <summary>
    /// Combo box data source backed by a plain string list. It implements IList&lt;string&gt; so
    /// the controller can fill and search it like a list; changes reach the combo box only after
    /// ReloadData.
    /// </summary>
    public class StringDataSource : NSComboBoxDataSource, IList<string>
    {
        private readonly List<string> _listItems = new List<string>();

        public string this[int index]
        {
            get => _listItems[index];
            set => _listItems[index] = value;
        }

        public int Count => _listItems.Count;

        public bool IsReadOnly => false;

        public void Add(string item)
        {
            _listItems.Add(item);
        }

        public void Clear()
        {
            _listItems.Clear();
        }

        /// <summary>
        /// Completes typed text to the first item that starts with it, ignoring case. Typing "st"
        /// gives Staging, and with no match Find returns null.
        /// </summary>
        public override string CompletedString(NSComboBox comboBox, string uncompletedString)
        {
            return _listItems.Find(z => z.StartsWith(uncompletedString, StringComparison.InvariantCultureIgnoreCase));
        }

        public bool Contains(string item)
        {
            return _listItems.Contains(item);
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            _listItems.CopyTo(array, arrayIndex);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return _listItems.GetEnumerator();
        }

        public int IndexOf(string item)
        {
            return _listItems.IndexOf(item);
        }

        public override nint IndexOfItem(NSComboBox comboBox, string value)
        {
            // Exact, case-sensitive match that returns -1 when the value is absent.
            return _listItems.FindIndex(item => item == value);
        }

        public void Insert(int index, string item)
        {
            _listItems.Insert(index, item);
        }

        [Export("numberOfItemsInComboBox:")]
        public override nint ItemCount(NSComboBox comboBox)
        {
            return _listItems.Count;
        }

        [Export("comboBox:objectValueForItemAtIndex:")]
        public override NSObject ObjectValueForItem(NSComboBox comboBox, nint index)
        {
            // Each item is handed to the combo box as a bold attributed string rather than plain
            // text.
            var item = _listItems[(int)index];
            var attributedItem = new NSMutableAttributedString(item);
            attributedItem.BeginEditing();
            attributedItem.ApplyFontTraits(NSFontTraitMask.Bold, new NSRange(0, item.Length));
            return attributedItem;
        }

        public bool Remove(string item)
        {
            return _listItems.Remove(item);
        }

        public void RemoveAt(int index)
        {
            _listItems.RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _listItems.GetEnumerator();
        }
    }
}
