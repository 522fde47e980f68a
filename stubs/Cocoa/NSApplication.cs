// Stand-in for the host's part of a macOS start (AppKit's NSApplication and the storyboard and xib
// loading of the Cocoa bindings): reads Info.plist and the main storyboard, makes the delegate and
// the initial window, then runs the main run loop on this thread, taking typed commands from
// standard input: show, type, click, pick, tile, notification and quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Foundation;

namespace AppKit
{
	public class NSApplication : NSObject
	{
		public static NSApplication SharedApplication { get; } = new NSApplication();
		public NSApplicationDelegate Delegate { get; set; }
		internal static XElement Storyboard;

		/// <summary>
		/// Typed lines (strings) and actions posted to the main thread, in arrival order.
		/// </summary>
		static readonly BlockingCollection<object> Queue = new BlockingCollection<object>();
		static Thread _main;

		/// <summary>
		/// Makes this thread the main thread.
		/// </summary>
		public static void Init() => _main = Thread.CurrentThread;

		public static void Main(string[] args)
		{
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					Queue.Add(line);
				Queue.Add((Action)(() => SharedApplication.Terminate(null)));
			}) { IsBackground = true }.Start();

			var bundle = NSBundle.MainBundle;
			Storyboard = XDocument.Load(Path.Combine(bundle.Path, (string)bundle.ObjectForInfoDictionary("NSMainStoryboardFile") + ".storyboard")).Root;
			Nib.Load(Storyboard.Descendants("application").First().Parent, null);
			var window = Storyboard.Descendants("windowController").First(w => (string)w.Attribute("id") == (string)Storyboard.Attribute("initialViewController"));
			Present((string)window.Descendants("segue").First().Attribute("destination"), (string)window.Element("window").Attribute("title"), false);
			SharedApplication.Delegate.DidFinishLaunching(null);

			while (true)
			{
				var line = NextLine();
				Run(() => Command(line));
			}
		}

		internal static void Present(string controllerId, string title, bool sheet)
		{
			var controller = (NSViewController)Nib.Load(Storyboard.Descendants().First(e => (string)e.Attribute("id") == controllerId), null)[controllerId];
			var window = controller.View.Window = new NSWindow { Title = title, ContentViewController = controller };
			controller.ViewDidLoad();
			controller.ViewWillAppear();
			window.Show(sheet);
		}

		public void Terminate(NSObject sender)
		{
			Delegate?.WillTerminate(null);
			Environment.Exit(0);
		}

		/// <summary>
		/// Runs the posted actions until a line is typed, and returns that line.
		/// </summary>
		internal static string NextLine()
		{
			while (true)
			{
				var item = Queue.Take();
				if (item is string line)
					return line;
				Run((Action)item);
			}
		}

		/// <summary>
		/// At once on the main thread or when there is none; else on the main run loop, waiting.
		/// </summary>
		internal static void Invoke(Action action)
		{
			if (_main == null || Thread.CurrentThread == _main)
			{
				action();
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				Queue.Add((Action)(() => { try { action(); } finally { done.Set(); } }));
				done.Wait();
			}
		}

		static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Console.WriteLine($"error: {((e as TargetInvocationException)?.InnerException ?? e).Message}");
			}
		}

		static void Command(string line)
		{
			var words = line.Split(new[] { ' ' }, 3);
			var front = NSWindow.Windows.Last();
			NSView Find(string name) => front.ContentViewController.View.Shown().FirstOrDefault(v => v.Outlet == name || v is NSButton b && b.StringValue == name)
				?? throw new ArgumentException($"no control {name} is shown");
			switch (words[0])
			{
				case "show":
					front.Print();
					break;
				case "type":
					var field = (NSTextField)Find(words[1]);
					field.StringValue = words.Length > 2 ? words[2] : "";
					if (field is NSComboBox box && box.DataSource != null)
					{
						field.StringValue = box.DataSource.CompletedString(box, field.StringValue) ?? field.StringValue;
						box.SelectItem(box.DataSource.IndexOfItem(box, field.StringValue));
					}
					break;
				case "click":
					var action = ((NSControl)Find(line.Substring(6))).Action;
					action.Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
						.First(m => m.GetCustomAttribute<ActionAttribute>()?.Selector == action.Selector).Invoke(action.Target, new object[] { null });
					break;
				case "pick":
					((NSComboBox)Find(words[1])).SelectItem(int.Parse(words[2]));
					break;
				case "tile":
					var tiles = front.ContentViewController.View.Shown().OfType<NSCollectionView>().First();
					tiles.Delegate.ItemsSelected(tiles, new NSSet(NSIndexPath.FromItemSection(int.Parse(words[1]), 0)));
					break;
				case "notification":
					NSUserNotificationCenter.DefaultUserNotificationCenter.Activate(int.Parse(words[1]));
					break;
				case "quit":
					SharedApplication.Terminate(null);
					break;
				default:
					Console.WriteLine("commands: show, type <outlet> <text>, click <caption>, pick <outlet> <index>, tile <index>, notification <number>, quit");
					break;
			}
		}
	}

	/// <summary>
	/// Makes the objects of a storyboard scene or a xib and joins their outlets, actions and value
	/// bindings. File's Owner (id -2) is the owner handed in.
	/// </summary>
	static class Nib
	{
		static readonly Dictionary<string, Func<NSObject>> Kinds = new Dictionary<string, Func<NSObject>>
		{
			["textField"] = () => new NSTextField(),
			["comboBox"] = () => new NSComboBox(),
			["button"] = () => new NSButton(),
			["box"] = () => new NSBox(),
			["collectionView"] = () => new NSCollectionView(),
			["view"] = () => new NSView(),
			["customView"] = () => new NSView(),
			["application"] = () => NSApplication.SharedApplication,
		};

		internal static Dictionary<string, NSObject> Load(XElement scope, NSObject owner)
		{
			var ids = new Dictionary<string, NSObject> { ["-2"] = owner };
			Build(scope, null, ids);
			foreach (var c in scope.Descendants("connections").Elements())
			{
				var source = ids[(string)c.Parent.Parent.Attribute("id")];
				switch (c.Name.LocalName)
				{
					case "outlet":
						var target = ids[(string)c.Attribute("destination")];
						Setter(source.GetType(), (string)c.Attribute("property")).SetValue(source, target);
						if (target is NSView view)
							view.Outlet = (string)c.Attribute("property");
						break;
					case "action":
						((NSControl)source).Action = (ids[(string)c.Attribute("target")], (string)c.Attribute("selector"));
						break;
					case "binding":
						((NSControl)source).Binding = (ids[(string)c.Attribute("destination")], (string)c.Attribute("keyPath"));
						break;
				}
			}
			return ids;
		}

		static void Build(XElement e, NSObject parent, Dictionary<string, NSObject> ids)
		{
			var id = (string)e.Attribute("id");
			var customClass = (string)e.Attribute("customClass");
			if (id != null && !ids.ContainsKey(id) && (customClass != null || Kinds.ContainsKey(e.Name.LocalName)))
			{
				var made = ids[id] = customClass != null ? Make(Assembly.GetEntryAssembly().GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == customClass)) : Kinds[e.Name.LocalName]();
				if (made is NSView view)
				{
					view.Kind = e.Name.LocalName;
					view.Hidden = (string)e.Attribute("hidden") == "YES";
					if (made is NSControl control)
						control.StringValue = (string)e.Elements().FirstOrDefault(c => (string)c.Attribute("key") == "cell")?.Attribute("title") ?? "";
					if (parent is NSView superview)
						superview.Subviews.Add(view);
					else if (parent is NSViewController controller)
						controller.View = view;
				}
				parent = made;
			}
			foreach (var child in e.Elements())
				Build(child, parent, ids);
		}

		/// <summary>
		/// Custom views are made with (NSCoder), view controllers with (IntPtr), others plainly.
		/// </summary>
		static NSObject Make(Type type) =>
			(NSObject)(type.GetConstructor(new[] { typeof(NSCoder) })?.Invoke(new object[] { new NSCoder() })
				?? type.GetConstructor(new[] { typeof(IntPtr) })?.Invoke(new object[] { IntPtr.Zero })
				?? Activator.CreateInstance(type));

		static PropertyInfo Setter(Type type, string name)
		{
			for (; ; type = type.BaseType)
			{
				var property = type.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
				if (property?.CanWrite == true)
					return property;
			}
		}

		/// <summary>
		/// Follows a key path through the properties' [Export] names.
		/// </summary>
		internal static string Read(object source, string keyPath)
		{
			foreach (var key in keyPath.Split('.'))
				source = source?.GetType().GetProperties().First(p => p.GetCustomAttribute<ExportAttribute>()?.Selector == key).GetValue(source);
			return source?.ToString() ?? "";
		}
	}
}
