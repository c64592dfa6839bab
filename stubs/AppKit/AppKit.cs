// Plain stand-in for macOS AppKit, not the real thing: only the members the client and the upload
// plug-in call, done in plain C#, plus the few hooks a test (or the stand-in itself) drives it with:
// NSMenuItem.PerformAction, NSApplication.SendEvent and NSEvent.KeyEvent.
using System;
using System.Collections.Generic;
using System.IO;
using Foundation;
using WebKit;

namespace AppKit
{
	public enum NSRequestUserAttentionType : ulong
	{
		CriticalRequest = 0,
		InformationalRequest = 10,
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching (NSNotification notification) { }

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return false;
		}
	}

	public class NSApplication : NSObject
	{
		static NSApplication shared;
		internal NSWindow keyWindow;

		NSApplication ()
		{
			// The window MonoGame opens has no NSWindow here; this one stands for it.
			MainWindow = new NSWindow ();
			MainWindow.IsVisible = true;
		}

		public static void Init ()
		{
			_ = SharedApplication;
		}

		public static NSApplication SharedApplication => shared ??= new NSApplication ();

		/// <summary>Tells the delegate the application has launched; returns when that call returns.</summary>
		public static void Main (string[] args)
		{
			NSApplication app = SharedApplication;
			if (app.Delegate == null) {
				Log ("NSApplication.Main: no delegate was connected, nothing to run");
				return;
			}
			app.Delegate.DidFinishLaunching (new NSNotification ("NSApplicationDidFinishLaunchingNotification", app));
		}

		public NSApplicationDelegate Delegate { get; set; }

		public NSMenu MainMenu { get; set; }

		/// <summary>The window standing for the game window.</summary>
		public NSWindow MainWindow { get; }

		/// <summary>The window last made key while it stays visible, else the game window.</summary>
		public NSWindow KeyWindow => keyWindow != null && keyWindow.IsVisible ? keyWindow : MainWindow;

		public nint RequestUserAttention (NSRequestUserAttentionType requestType)
		{
			Log ("NSApplication: user attention requested (" + requestType + ")");
			return 0;
		}

		/// <summary>
		/// Sends the selector to the target (the delegate when the target is null): the target's
		/// method marked [Action] or [Export] with that selector gets the sender. False when none.
		/// </summary>
		public bool SendAction (string action, NSObject target, NSObject sender)
		{
			target ??= Delegate;
			var method = target == null ? null : NibLoader.FindSelector (target.GetType (), action);
			if (method == null)
				return false;
			object[] args = method.GetParameters ().Length == 1 ? new object[] { sender } : null;
			method.Invoke (target, System.Reflection.BindingFlags.DoNotWrapExceptions, null, args, null);
			return true;
		}

		/// <summary>Passes the event through each local monitor whose mask has the event's type, in order.</summary>
		public void SendEvent (NSEvent theEvent)
		{
			foreach (var monitor in NSEvent.Monitors ()) {
				if (theEvent == null)
					return;
				if (((ulong)monitor.Mask & (1UL << (int)theEvent.Type)) != 0)
					theEvent = monitor.Handler (theEvent);
			}
		}
	}

	public class NSWindow : NSObject
	{
		bool visible;
		internal readonly List<WebView> webViews = new List<WebView> ();

		public NSWindow () { }

		public NSWindow (IntPtr handle) : base (handle) { }

		[Export ("initWithCoder:")]
		public NSWindow (NSCoder coder) { }

		public string Title { get; set; } = "";

		public bool IsMiniaturized { get; private set; }

		public event EventHandler DidMiniaturize;

		/// <summary>
		/// Showing a window stands for the user looking at it: a web view in it whose page has a
		/// file field has its button clicked (see WebView).
		/// </summary>
		public bool IsVisible {
			get => visible;
			set {
				visible = value;
				if (value)
					foreach (var webView in webViews.ToArray ())
						webView.ClickFileButton ();
			}
		}

		public void MakeKeyAndOrderFront (NSObject sender)
		{
			NSApplication.SharedApplication.keyWindow = this;
			IsMiniaturized = false;
			IsVisible = true;
		}

		public void Miniaturize (NSObject sender)
		{
			IsMiniaturized = true;
			DidMiniaturize?.Invoke (this, EventArgs.Empty);
		}

		public void Close ()
		{
			IsVisible = false;
		}
	}

	public class NSWindowController : NSObject
	{
		NSWindow window;

		public NSWindowController (IntPtr handle) : base (handle) { }

		[Export ("initWithCoder:")]
		public NSWindowController (NSCoder coder) { }

		public NSWindowController (string windowNibName)
		{
			WindowNibName = windowNibName;
		}

		public string WindowNibName { get; }

		/// <summary>Loads WindowNibName.xib, with this controller as File's Owner, the first time it is read.</summary>
		public NSWindow Window {
			get {
				if (window == null && WindowNibName != null)
					NSBundle.LoadNib (WindowNibName, this);
				return window;
			}
			set => window = value;
		}
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> items = new List<NSMenuItem> ();

		public NSMenu () : this ("") { }

		public NSMenu (string title)
		{
			Title = title;
		}

		public string Title { get; set; }

		public NSMenuItem[] Items => items.ToArray ();

		public void AddItem (NSMenuItem newItem)
		{
			items.Add (newItem);
			newItem.Menu = this;
		}

		public NSMenuItem ItemWithTitle (string title)
		{
			return items.Find (i => i.Title == title);
		}
	}

	public class NSMenuItem : NSObject
	{
		public NSMenuItem () : this ("") { }

		public NSMenuItem (string title)
		{
			Title = title;
		}

		public string Title { get; set; }
		public string KeyEquivalent { get; set; } = "";
		public nint Tag { get; set; }
		public bool Enabled { get; set; } = true;
		public NSObject Target { get; set; }
		/// <summary>The action's selector, e.g. "hideMouseAction:".</summary>
		public string Action { get; set; }
		public NSMenu Submenu { get; set; }
		public NSMenu Menu { get; internal set; }

		/// <summary>
		/// Chooses the item as Cocoa does: the target (or the application's delegate) is asked its
		/// validateMenuItem:, which sets Enabled; a disabled item sends nothing and gives false.
		/// Otherwise the action is sent with this item as sender; false when no method takes it.
		/// </summary>
		public bool PerformAction ()
		{
			NSApplication app = NSApplication.SharedApplication;
			NSObject target = Target ?? app.Delegate;
			if (Action == null || target == null)
				return false;
			var validate = NibLoader.FindSelector (target.GetType (), "validateMenuItem:");
			if (validate != null)
				Enabled = (bool)validate.Invoke (target, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { this }, null);
			return Enabled && app.SendAction (Action, target, this);
		}
	}

	public enum NSEventType : ulong
	{
		KeyDown = 10,
		KeyUp = 11,
		FlagsChanged = 12,
	}

	[Flags]
	public enum NSEventMask : ulong
	{
		KeyDownMask = 1UL << 10,
		KeyUpMask = 1UL << 11,
		FlagsChangedMask = 1UL << 12,
	}

	[Flags]
	public enum NSEventModifierMask : ulong
	{
		AlphaShiftKeyMask = 1UL << 16,
		ShiftKeyMask = 1UL << 17,
		ControlKeyMask = 1UL << 18,
		AlternateKeyMask = 1UL << 19,
		CommandKeyMask = 1UL << 20,
	}

	public delegate NSEvent LocalEventHandler (NSEvent theEvent);

	public class NSEvent : NSObject
	{
		internal class Monitor : NSObject
		{
			public NSEventMask Mask;
			public LocalEventHandler Handler;
		}

		static readonly List<Monitor> monitors = new List<Monitor> ();

		/// <summary>Makes a key event (to hand to NSApplication.SendEvent).</summary>
		public static NSEvent KeyEvent (NSEventType type, NSEventModifierMask modifierFlags, ushort keyCode)
		{
			return new NSEvent { Type = type, ModifierFlags = modifierFlags, KeyCode = keyCode };
		}

		public NSEventType Type { get; private set; }
		public NSEventModifierMask ModifierFlags { get; private set; }
		public ushort KeyCode { get; private set; }

		public static NSObject AddLocalMonitorForEventsMatchingMask (NSEventMask mask, LocalEventHandler handler)
		{
			var monitor = new Monitor { Mask = mask, Handler = handler };
			lock (monitors)
				monitors.Add (monitor);
			return monitor;
		}

		public static void RemoveMonitor (NSObject eventMonitor)
		{
			lock (monitors)
				monitors.Remove (eventMonitor as Monitor);
		}

		internal static Monitor[] Monitors ()
		{
			lock (monitors)
				return monitors.ToArray ();
		}
	}

	/// <summary>An in-process pasteboard: types declared, one string per type.</summary>
	public class NSPasteboard : NSObject
	{
		readonly Dictionary<string, string> strings = new Dictionary<string, string> ();
		nint changeCount;

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard ();

		public nint DeclareTypes (string[] newTypes, NSObject newOwner)
		{
			lock (strings) {
				strings.Clear ();
				foreach (string type in newTypes)
					strings[type] = null;
				return ++changeCount;
			}
		}

		/// <summary>False when the type was not declared.</summary>
		public bool SetStringForType (string str, string dataType)
		{
			lock (strings) {
				if (!strings.ContainsKey (dataType))
					return false;
				strings[dataType] = str;
				return true;
			}
		}

		public string GetStringForType (string dataType)
		{
			lock (strings)
				return strings.TryGetValue (dataType, out string str) ? str : null;
		}
	}

	/// <summary>
	/// Nobody is there to choose: RunModal chooses the path named by the environment variable
	/// NSOPENPANEL_CHOOSE when it names something the panel may choose, else it cancels.
	/// </summary>
	public class NSOpenPanel : NSObject
	{
		public static NSOpenPanel OpenPanel => new NSOpenPanel ();

		public bool CanChooseFiles { get; set; } = true;
		public bool CanChooseDirectories { get; set; }
		public NSUrl[] Urls { get; private set; } = new NSUrl[0];

		public nint RunModal ()
		{
			string path = Environment.GetEnvironmentVariable ("NSOPENPANEL_CHOOSE");
			bool ok = !string.IsNullOrEmpty (path)
				&& (CanChooseFiles && File.Exists (path) || CanChooseDirectories && Directory.Exists (path));
			Log ("NSOpenPanel: " + (ok ? "chose " + path : "cancelled"));
			if (ok)
				Urls = new[] { NSUrl.FromFilename (path) };
			return ok ? 1 : 0;
		}
	}

	/// <summary>Nobody is there to read it: RunModal logs the alert and answers the first button.</summary>
	public class NSAlert : NSObject
	{
		public string MessageText { get; set; } = "";
		public string InformativeText { get; set; } = "";

		public nint RunModal ()
		{
			Log ("ALERT: " + MessageText + ": " + InformativeText);
			return 1000;
		}
	}
}
