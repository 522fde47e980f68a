// Stand-in for the Foundation namespace of the macOS Cocoa bindings, which no registry serves and
// which need macOS: only the types and members that the app calls, on plain .NET under Mono.
// Bindings are read when shown, so key-value change notices need no observers here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) => Name = name;
		public string Name { get; }
	}

	public class ExportAttribute : Attribute
	{
		public ExportAttribute(string selector) => Selector = selector;
		public string Selector { get; }
	}

	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute(string selector) : base(selector) { }
	}

	public class OutletAttribute : Attribute { }

	public class NSObject
	{
		/// <summary>
		/// Empty in this stub, so no observer hears of the change; in Cocoa this call and
		/// DidChangeValue notify the key's key-value observers.
		/// </summary>
		public void WillChangeValue(string key) { }
		public void DidChangeValue(string key) { }
		public void InvokeOnMainThread(Action action) => AppKit.NSApplication.Invoke(action);
		/// <summary>
		/// Does nothing here, whereas the bindings' Dispose releases the native object.
		/// </summary>
		public void Dispose() { }
	}

	public class NSString : NSObject
	{
		readonly string _value;
		public NSString(string value) => _value = value;
		public static explicit operator string(NSString value) => value?._value;
		public override string ToString() => _value;
	}

	public class NSMutableAttributedString : NSObject
	{
		readonly string _value;
		bool _bold;
		public NSMutableAttributedString(string value) => _value = value;
		public void BeginEditing() { }
		/// <summary>
		/// The range is ignored and only a bold trait is recorded, for the whole string, unlike
		/// Cocoa, which changes the font of just that range.
		/// </summary>
		public void ApplyFontTraits(AppKit.NSFontTraitMask traits, NSRange range) => _bold |= traits.HasFlag(AppKit.NSFontTraitMask.Bold);
		public override string ToString() => _bold ? _value + " (bold)" : _value;
	}

	public struct NSRange
	{
		/// <summary>
		/// Both arguments are dropped, unlike the bindings' NSRange, which keeps Location and
		/// Length.
		/// </summary>
		public NSRange(nint location, nint length) { }
	}

	public class NSCoder : NSObject { }
	public class NSNotification : NSObject { }

	public class NSSet : NSObject
	{
		public NSSet(params NSObject[] objects) { }
	}

	public class NSIndexPath : NSObject
	{
		public nint Item { get; private set; }
		/// <summary>
		/// The section is dropped, unlike Foundation's index path, which keeps it.
		/// </summary>
		public static NSIndexPath FromItemSection(nint item, nint section) => new NSIndexPath { Item = item };
	}

	public class NSArray : NSObject { }

	public class NSMutableArray<T> : NSArray where T : NSObject
	{
		readonly List<T> _items = new List<T>();
		public nuint Count => (nuint)_items.Count;
	}

	public class NSUrl : NSObject
	{
		string _url;
		public static NSUrl FromString(string url) => new NSUrl { _url = url };
		public override string ToString() => _url;
	}

	public class NSUserNotification : NSObject
	{
		public const string NSUserNotificationDefaultSoundName = "default";
		internal int Number;
		public string Title { get; set; }
		public string InformativeText { get; set; }
		public bool HasActionButton { get; set; }
		public string SoundName { get; set; }
	}

	/// <summary>
	/// Numbers each notification it delivers; "notification N" clicks number N.
	/// </summary>
	public class NSUserNotificationCenter : NSObject
	{
		public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new NSUserNotificationCenter();
		readonly List<NSUserNotification> _delivered = new List<NSUserNotification>();
		int _count;

		public event EventHandler<NSUserNotification> DidDeliverNotification, DidActivateNotification;
		public Func<NSUserNotificationCenter, NSUserNotification, bool> ShouldPresentNotification { get; set; }

		public void DeliverNotification(NSUserNotification notification)
		{
			notification.Number = ++_count;
			_delivered.Add(notification);
			DidDeliverNotification?.Invoke(this, notification);
			if (ShouldPresentNotification?.Invoke(this, notification) == true)
				Console.WriteLine($"notification {notification.Number}: {notification.Title}: {notification.InformativeText}");
		}

		public void RemoveDeliveredNotification(NSUserNotification notification)
		{
			if (_delivered.Remove(notification))
				Console.WriteLine($"notification {notification.Number} removed");
		}

		internal void Activate(int number) => DidActivateNotification?.Invoke(this, _delivered.First(n => n.Number == number));
	}

	/// <summary>
	/// The bundle is the program's own folder, holding Info.plist and the storyboard and xib files.
	/// </summary>
	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle();
		internal string Path { get; } = AppDomain.CurrentDomain.BaseDirectory;
		Dictionary<string, string> _info;

		public NSString ObjectForInfoDictionary(string key)
		{
			_info = _info ?? XDocument.Load(System.IO.Path.Combine(Path, "Info.plist")).Descendants("key").ToDictionary(k => k.Value, k => ((XElement)k.NextNode).Value);
			return _info.TryGetValue(key, out var value) ? new NSString(value) : null;
		}
	}

	/// <summary>
	/// Kept as Key=Value lines in $HOME/Library/Preferences/{CFBundleIdentifier}.defaults, read at
	/// the first use and written on each set.
	/// </summary>
	public class NSUserDefaults : NSObject
	{
		static NSUserDefaults _standard;
		public static NSUserDefaults StandardUserDefaults => _standard = _standard ?? new NSUserDefaults();

		readonly string _path = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Preferences", (string)NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleIdentifier") + ".defaults");
		readonly Dictionary<string, string> _values;

		NSUserDefaults()
		{
			_values = File.Exists(_path) ? File.ReadAllLines(_path).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
		}

		public string StringForKey(string key) => _values.TryGetValue(key, out var value) ? value : null;
		public nint IntForKey(string key) => StringForKey(key) is string value ? (nint)long.Parse(value) : 0;
		public void SetInt(nint value, string key) => SetString(value.ToString(), key);

		public void SetString(string value, string key)
		{
			_values[key] = value;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path));
			File.WriteAllLines(_path, _values.Select(p => $"{p.Key}={p.Value}"));
		}
	}
}
