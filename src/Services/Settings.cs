/*
 * Holds the user's account and server settings in memory, reads them once from the standard
 * NSUserDefaults when the singleton is built, and writes each changed property back to its key at
 * once. Each setter compares first, so assigning the current value neither writes nor raises
 * Changed. StartUpdate and EndUpdate bracket a batch: while any bracket is open, setters only
 * record that something changed, and the EndUpdate that closes the last bracket raises Changed
 * once.
 */
using System;
using System.Threading;
using Foundation;

namespace RendaNor.Services
{
	public class Settings
	{
		public static Settings Instance { get; } = new Settings();

		/// <summary>
		/// Depth of open StartUpdate calls; two nested starts need two ends before Changed can
		/// fire.
		/// </summary>
		private int _suppressChanged;
		/// <summary>
		/// Set when a change happens during a batch and cleared when EndUpdate raises the single
		/// Changed for it.
		/// </summary>
		private bool _hasSuppressedChanges;
		public EventHandler Changed;
		private object _suppressionLock = new object();

		Settings()
		{
			var prefs = NSUserDefaults.StandardUserDefaults;
			_email = prefs.StringForKey("Email");
			_name = prefs.StringForKey("Name");
			// A key that was never stored reads as 0 here and as null for the string keys.
			_userId = (int) prefs.IntForKey("UserId");
			_accountName = prefs.StringForKey("AccountName");
			_accountId = (int) prefs.IntForKey("AccountId");
			_systemName = prefs.StringForKey("SystemName");
			_systemHttpUrlBase = prefs.StringForKey("SystemHttpUrlBase");
			_systemWsUrlBase = prefs.StringForKey("SystemWsUrlBase");
		}

		public void StartUpdate()
		{
			Interlocked.Increment(ref _suppressChanged);
		}

		public void EndUpdate()
		{
			lock (_suppressionLock)
			{
				// Example: StartUpdate twice, set Email, EndUpdate brings the count to 1 with no
				// event, and the second EndUpdate brings it to 0 and raises Changed once; a batch
				// with no changes raises nothing.
				if (Interlocked.Decrement(ref _suppressChanged) <= 0 && _hasSuppressedChanges)
				{
					_hasSuppressedChanges = false;
					Changed?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		void InvokeChanged()
		{
			lock (_suppressionLock)
			{
				// Uses the same lock as EndUpdate, so the flag set here is not lost while
				// EndUpdate checks and clears it.
				if (_suppressChanged > 0)
				{
					_hasSuppressedChanges = true;
					return;
				}
			}
			// An unbatched change raises the event outside the lock.
			Changed?.Invoke(this, EventArgs.Empty);
		}

		string _systemWsUrlBase;
		public string SystemWsUrlBase
		{
			get => _systemWsUrlBase;
			set
			{
				// Strings compare by value, so null and the empty string count as different and
				// switching between them writes and notifies.
				if (value != _systemWsUrlBase)
				{
					_systemWsUrlBase = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "SystemWsUrlBase");
					InvokeChanged();
				}
			}
		}

		string _systemHttpUrlBase;
		public string SystemHttpUrlBase
		{
			get => _systemHttpUrlBase;
			set
			{
				if (value != _systemHttpUrlBase)
				{
					_systemHttpUrlBase = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "SystemHttpUrlBase");
					InvokeChanged();
				}
			}
		}

		string _systemName;
		public string SystemName
		{
			get => _systemName;
			set
			{
				if (value != _systemName)
				{
					_systemName = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "SystemName");
					InvokeChanged();
				}
			}
		}

		int _accountId;
		public int AccountId
		{
			get => _accountId;
			set
			{
				if (value != _accountId)
				{
					_accountId = value;
					NSUserDefaults.StandardUserDefaults.SetInt(value, "AccountId");
					InvokeChanged();
				}
			}
		}

		string _accountName;
		public string AccountName
		{
			get => _accountName;
			set
			{
				if (value != _accountName)
				{
					_accountName = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "AccountName");
					InvokeChanged();
				}
			}
		}

		int _userId;
		public int UserId
		{
			get => _userId;
			set
			{
				if (_userId != value)
				{
					_userId = value;
					NSUserDefaults.StandardUserDefaults.SetInt(value, "UserId");
					InvokeChanged();
				}
			}
		}

		string _name;
		public string Name
		{
			get => _name;
			set
			{
				if (_name != value)
				{
					_name = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "Name");
					InvokeChanged();
				}
			}
		}

		string _email;
		public string Email
		{
			get => _email;
			set
			{
				if (_email != value)
				{
					_email = value;
					NSUserDefaults.StandardUserDefaults.SetString(value, "Email");
					InvokeChanged();
				}
			}
		}

	}
}
