// Stand-in for the AppKit and CoreGraphics namespaces of the macOS Cocoa bindings, which no
// registry serves and which need macOS: only the types and members that the app calls or
// overrides. Nothing is drawn: windows, alerts, notifications and opened URLs are printed to the
// terminal, and typed commands play the user (NSApplication.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;

namespace CoreGraphics
{
	public struct CGSize
	{
		/// <summary>
		/// The width and height are dropped and never stored, unlike CoreGraphics, where CGSize
		/// keeps them as Width and Height.
		/// </summary>
		public CGSize(double width, double height) { }
	}
}

namespace AppKit
{
	[Flags]
	public enum NSFontTraitMask { Bold = 2 }
	public enum NSAlertStyle { Warning, Informational }
	public enum NSWorkspaceLaunchOptions { Default }

	public struct NSEdgeInsets
	{
		/// <summary>
		/// The four insets are dropped and never stored, unlike AppKit, where NSEdgeInsets keeps
		/// them as fields.
		/// </summary>
		public NSEdgeInsets(double top, double left, double bottom, double right) { }
	}

	public class NSAppleEventDescriptor : NSObject
	{
		public static NSAppleEventDescriptor NullDescriptor { get; } = new NSAppleEventDescriptor();
	}

	public class NSWorkspace : NSObject
	{
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

		/// <summary>
		/// There is no browser here: each URL is printed as "open URL".
		/// </summary>
		public bool OpenUrls(NSUrl[] urls, string bundleIdentifier, NSWorkspaceLaunchOptions options, NSAppleEventDescriptor descriptor)
		{
			// The bundleIdentifier, options and descriptor are ignored, and every call returns
			// true, unlike AppKit, which asks the named app to open the URLs and reports whether
			// that worked.
			foreach (var url in urls)
				Console.WriteLine($"open {url}");
			return true;
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification notification) { }
		public virtual void WillTerminate(NSNotification notification) { }
		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
	}

	public class NSAlert : NSObject
	{
		readonly List<string> _buttons = new List<string>();
		public NSAlertStyle AlertStyle { get; set; }
		public string MessageText { get; set; }
		public string InformativeText { get; set; }

		public void AddButton(string title) => _buttons.Add(title);

		/// <summary>
		/// Prints the alert; the next typed line that names a button by its caption answers it.
		/// </summary>
		public nint RunModal()
		{
			Console.WriteLine($"alert {AlertStyle}: {MessageText}: {InformativeText} buttons: {string.Join(", ", _buttons)}");
			int i;
			while ((i = _buttons.IndexOf(NSApplication.NextLine())) < 0) { }
			return 1000 + i;
		}
	}

	public class NSWindow : NSObject
	{
		/// <summary>
		/// The main window is first and sheets follow it: the last is the front window.
		/// </summary>
		internal static readonly List<NSWindow> Windows = new List<NSWindow>();
		internal string Title;
		internal NSViewController ContentViewController;
		string Name => ContentViewController.Title ?? Title;

		internal void Show(bool sheet)
		{
			Windows.Insert(sheet ? Windows.Count : 0, this);
			Console.WriteLine($"window opened: {Name}");
			Print();
		}

		internal void Print()
		{
			Console.WriteLine($"window {Name}");
			ContentViewController.View.Print(1);
		}

		public void Close()
		{
			Windows.Remove(this);
			Console.WriteLine($"window closed: {Name}");
			var app = NSApplication.SharedApplication;
			if (Windows.Count == 0 && app.Delegate.ApplicationShouldTerminateAfterLastWindowClosed(app))
				app.Terminate(this);
		}
	}

	public class NSViewController : NSObject
	{
		public NSViewController(IntPtr handle) { }
		public NSView View { get; set; }
		public string Title { get; set; }
		public virtual void ViewDidLoad() { }
		public virtual void ViewWillAppear() { }

		/// <summary>
		/// Shows the storyboard segue's destination scene, made anew, as a sheet.
		/// </summary>
		public void PerformSegue(string identifier, NSObject sender) =>
			NSApplication.Present((string)NSApplication.Storyboard.Descendants("segue").First(s => (string)s.Attribute("identifier") == identifier).Attribute("destination"), null, true);
	}

	public class NSCollectionViewItem : NSViewController
	{
		public NSCollectionViewItem(IntPtr handle) : base(handle) { }
		public NSCollectionViewItem(NSCoder coder) : base(IntPtr.Zero) { }

		/// <summary>
		/// Loads nibName.xib from the bundle with this item as its File's Owner.
		/// </summary>
		public NSCollectionViewItem(string nibName, NSBundle bundle) : base(IntPtr.Zero) =>
			Nib.Load(System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(bundle.Path, nibName + ".xib")).Root, this);
	}

	public class NSView : NSObject
	{
		internal readonly List<NSView> Subviews = new List<NSView>();
		internal string Kind, Outlet;
		public NSView() { }
		public NSView(IntPtr handle) { }
		public NSView(NSCoder coder) { }
		public bool Hidden { get; set; }
		public string ToolTip { get; set; }
		public bool WantsLayer { get; set; }
		public NSWindow Window { get; internal set; }

		internal virtual string Name => Outlet;
		internal virtual string Describe() => "";

		/// <summary>
		/// This view and the views in it, unless hidden.
		/// </summary>
		internal IEnumerable<NSView> Shown() => Hidden ? Enumerable.Empty<NSView>() : Subviews.SelectMany(v => v.Shown()).Prepend(this);

		internal void Print(int depth)
		{
			if (Kind != "view" && Kind != "customView")
				Console.WriteLine($"{new string(' ', 2 * depth++)}{Name} [{Kind}]{Describe()}{(ToolTip == null ? "" : $" tooltip \"{ToolTip}\"")}{(Hidden ? " (hidden)" : "")}");
			foreach (var view in Subviews)
				view.Print(depth);
		}
	}

	public class NSControl : NSView
	{
		internal (NSObject Target, string Selector) Action;
		internal (object Source, string KeyPath) Binding;
		public string StringValue { get; set; } = "";
		internal override string Name => Outlet ?? StringValue;
		internal string Text => Binding.Source == null ? StringValue : Nib.Read(Binding.Source, Binding.KeyPath);
	}

	public class NSButton : NSControl { }
	public class NSBox : NSView { }

	public class NSTextField : NSControl
	{
		internal override string Describe() => $" \"{Text}\"";
	}

	public class NSComboBox : NSTextField
	{
		public bool UsesDataSource { get; set; }
		public NSComboBoxDataSource DataSource { get; set; }
		public nint SelectedIndex { get; private set; } = -1;
		public void SelectItem(nint index) => SelectedIndex = index;
		/// <summary>
		/// The body is empty, unlike AppKit, which reloads the list from its data source. Describe
		/// asks the data source afresh on every print, so the printed list never goes stale.
		/// </summary>
		public void ReloadData() { }

		internal override string Describe() => base.Describe() + $" items: [{string.Join(", ", Enumerable.Range(0, (int)(DataSource?.ItemCount(this) ?? 0)).Select(i => DataSource.ObjectValueForItem(this, i)))}] selected: {SelectedIndex}";
	}

	public abstract class NSComboBoxDataSource : NSObject
	{
		public abstract string CompletedString(NSComboBox comboBox, string uncompletedString);
		public abstract nint IndexOfItem(NSComboBox comboBox, string value);
		public abstract nint ItemCount(NSComboBox comboBox);
		public abstract NSObject ObjectValueForItem(NSComboBox comboBox, nint index);
	}

	public class NSCollectionViewFlowLayout : NSObject
	{
		public CoreGraphics.CGSize ItemSize { get; set; }
		public NSEdgeInsets SectionInset { get; set; }
		public double MinimumInteritemSpacing { get; set; }
		public double MinimumLineSpacing { get; set; }
	}

	public abstract class NSCollectionViewDataSource : NSObject
	{
		public abstract nint GetNumberOfSections(NSCollectionView collectionView);
		public abstract NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath);
		public abstract nint GetNumberofItems(NSCollectionView collectionView, nint section);
	}

	public abstract class NSCollectionViewDelegateFlowLayout : NSObject
	{
		public abstract void ItemsSelected(NSCollectionView collectionView, NSSet indexPaths);
		public abstract void ItemsDeselected(NSCollectionView collectionView, NSSet indexPaths);
	}

	/// <summary>
	/// One section; each tile is an item made from its registered class and printed as its labels.
	/// </summary>
	public class NSCollectionView : NSView
	{
		readonly Dictionary<string, Type> _itemClasses = new Dictionary<string, Type>();
		public NSCollectionViewDataSource DataSource { get; set; }
		public NSCollectionViewDelegateFlowLayout Delegate { get; set; }
		public NSCollectionViewFlowLayout CollectionViewLayout { get; set; }

		public void RegisterClassForItem(Type itemClass, string identifier) => _itemClasses[identifier] = itemClass;
		/// <summary>
		/// A new item is made from the registered class on every call, and indexPath is ignored,
		/// unlike AppKit, which may hand back a reused item.
		/// </summary>
		public NSCollectionViewItem MakeItem(string identifier, NSIndexPath indexPath) => (NSCollectionViewItem)Activator.CreateInstance(_itemClasses[identifier]);
		public void ReloadData() => Console.WriteLine($"{Name} reloaded:{Describe()}");

		internal override string Describe()
		{
			var count = (int)(DataSource?.GetNumberofItems(this, 0) ?? 0);
			return $" {count} tiles" + string.Concat(Enumerable.Range(0, count).Select(i =>
				$"\n    tile {i}: " + string.Join(" | ", DataSource.GetItem(this, NSIndexPath.FromItemSection(i, 0)).View.Shown().OfType<NSTextField>().Select(t => t.Text))));
		}
	}
}
