/*
 * Holds the display state of one chat for Cocoa bindings: exported setters send key-value change
 * notices around each change, including for DisplayName, which derives from Name, Email and Phone.
 * TextMessageReceived records which joiners have replied, treating the first as owner, and counts
 * visitor messages since the last reply. It sets Status from these and shows or removes a user
 * notification through SendToast and RemoveToast. The parent data source's controller Name stands
 * for the local user when deciding ownership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RendaNor.Services;
using Foundation;

namespace RendaNor.ViewModels
{
	[Register("ChatViewModel")]
	public class ChatViewModel : NSObject
	{
		private readonly Views.ChatDataSource _parent;
		int _id;
		private string _status = "No Messages";
		private string _name;

		/// <summary>
		/// Set when the object is created, not from any message timestamp.
		/// </summary>
		public DateTime StartTime { get; } = DateTime.Now;

		/// <summary>
		/// Joiner names in order of first reply; index 0 is treated as the owner, and a name is
		/// never added twice.
		/// </summary>
		private readonly List<string> _joinersWithMessages = new List<string>();

		private string _email;

		private string _phone;

		private NSUserNotification _notification;

		/// <summary>
		/// Any joiner's reply resets this, not only the local user's.
		/// </summary>
		private int _visitorMessagesWithoutResponse;

		public ChatViewModel(Views.ChatDataSource parent)
		{
			_parent = parent;
		}

		[Export("Id")]
		public int Id
		{
			get => _id;
			set
			{
				if (_id != value)
				{
					WillChangeValue("Id");
					_id = value;
					DidChangeValue("Id");
				}
			}
		}

		[Export("Status")]
		public string Status
		{
			get => _status;
			private set
			{
				if (value != _status)
				{
					WillChangeValue("Status");
					_status = value;
					DidChangeValue("Status");
				}
			}
		}

		[Export("StartTimeFormatted")]
		public string StartTimeFormatted => StartTime.ToShortTimeString();

		/// <summary>
		/// Invoked on the main thread
		/// </summary>
		public void SendToast()
		{
			_notification?.InvokeOnMainThread(() => NSUserNotificationCenter.DefaultUserNotificationCenter.RemoveDeliveredNotification(_notification));
			_notification = new NSUserNotification();
			// No replies and no waiting visitor messages gives "New Chat"; if the local user has
			// replied, a notice goes out only while visitor messages wait; if only others have
			// replied, nothing is delivered; if nobody has replied but messages wait, the notice
			// reads "Unanswered Chat".
			if (_joinersWithMessages.Count == 0 && _visitorMessagesWithoutResponse == 0)
			{
				_notification.Title = "New Chat";
				_notification.InformativeText = DisplayName == "Visitor" ? "A new chat was started" : $"A new chat was started with {DisplayName}";
			}
			else if (_joinersWithMessages.Contains(_parent.Controller.Name))
			{
				if (_visitorMessagesWithoutResponse == 0)
					return;
				_notification.Title = "Chat";
				_notification.InformativeText = Status;
			}
			else
			{
				if (_joinersWithMessages.Any())
					return;
				_notification.Title = "Unanswered Chat";
				_notification.InformativeText = Status;
			}
			_notification.HasActionButton = true;
			_notification.SoundName = NSUserNotification.NSUserNotificationDefaultSoundName;
			// Delivery happens on the main thread.
			_notification.InvokeOnMainThread(() => NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(_notification));
		}

		internal void TextMessageReceived(int messageId, DateTime timestamp, JoinerClient.SenderType senderType, string joinerName, string message)
		{
			// Messages from the System sender change nothing.
			switch (senderType)
			{
				case JoinerClient.SenderType.Visitor:
					_visitorMessagesWithoutResponse++;
					// Only an unowned chat or one the local user owns updates; for example, a
					// third visitor message with no replies yet sets "3 new messages".
					if (_joinersWithMessages.Count == 0 || _joinersWithMessages.First() == _parent.Controller.Name)
					{
						Status = $"{_visitorMessagesWithoutResponse} new message{(_visitorMessagesWithoutResponse > 1 ? "s" : string.Empty)}";
						SendToast();
					}
					break;
				case JoinerClient.SenderType.Joiner:
					_visitorMessagesWithoutResponse = 0;
					if (!_joinersWithMessages.Contains(joinerName))
						_joinersWithMessages.Add(joinerName);
					if (_joinersWithMessages.First() == _parent.Controller.Name)
					{
						Status = "Awaiting visitor";
						RemoveToast();
					}
					else
					{
						// "Ana Maria Lopes" becomes "Owner: Ana L." and a single "Ana" becomes
						// "Owner: Ana".
						var nameParts = _joinersWithMessages[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
						if (nameParts.Length == 1)
							Status = $"Owner: {nameParts[0]}";
						else
							Status = $"Owner: {nameParts.First()} {nameParts.Last()[0]}.";
						RemoveToast();
					}
					break;
			}
		}

		/// <summary>
		/// Invoked on the main thread
		/// </summary>
		public void RemoveToast()
		{
			// The field is cleared on the main thread only after removal, so a later SendToast
			// finds nothing left to remove.
			_notification?.InvokeOnMainThread(() =>
			{
				NSUserNotificationCenter.DefaultUserNotificationCenter.RemoveDeliveredNotification(_notification);
				_notification = null;
			});
		}

		[Export("Name")]
		public string Name
		{
			get => _name;
			set
			{
				if (_name != value)
				{
					// Name always decides DisplayName when set, so both notices are sent.
					WillChangeValue("Name");
					WillChangeValue("DisplayName");
					_name = value;
					DidChangeValue("Name");
					DidChangeValue("DisplayName");
				}
			}
		}

		[Export("Email")]
		public string Email
		{
			get => _email;
			set
			{
				if (value != _email)
				{
					// DisplayName differs from Name only when Name is empty, the one case where
					// Email can change it.
					var invokeDisplayName = DisplayName != Name;
					if (invokeDisplayName)
						WillChangeValue("DisplayName");
					WillChangeValue("Email");
					_email = value;
					DidChangeValue("Email");
					if (invokeDisplayName)
						DidChangeValue("DisplayName");
				}
			}
		}

		[Export("Phone")]
		public string Phone
		{
			get => _phone;
			set
			{
				if (value != _phone)
				{
					// True only when Name and Email are both empty, the one case where Phone can
					// change DisplayName.
					var invokeDisplayName = DisplayName != Name && DisplayName != Email;
					if (invokeDisplayName)
						WillChangeValue("DisplayName");
					WillChangeValue("Phone");
					_phone = value;
					DidChangeValue("Phone");
					if (invokeDisplayName)
						DidChangeValue("DisplayName");
				}
			}
		}

		[Export("DisplayName")]
		public string DisplayName
		{
			get
			{
				// IsNullOrEmpty makes an empty string fall through to the next field; "Visitor" is
				// also what SendToast checks for its generic wording.
				if (!string.IsNullOrEmpty(Name))
					return Name;
				if (!string.IsNullOrEmpty(Email))
					return Email;
				if (!string.IsNullOrEmpty(Phone))
					return Phone;
				return "Visitor";
			}
		}
	}
}
