// Plain stand-in for macOS AppKit's nib loading, not the real thing: it reads the project's own
// Interface Builder .xib files (XML) instead of compiled nibs, creates their objects and connects
// their outlets and actions by the [Register], [Outlet], [Action] and [Export] names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Foundation;
using WebKit;

namespace AppKit
{
	static class NibLoader
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// The .xib elements this loader makes objects of, and the class of each when it names no customClass.
		static readonly Dictionary<string, Type> Classes = new Dictionary<string, Type> {
			["customObject"] = typeof (NSObject),
			["menu"] = typeof (NSMenu),
			["menuItem"] = typeof (NSMenuItem),
			["window"] = typeof (NSWindow),
			["webView"] = typeof (WebView),
		};

		/// <summary>
		/// Loads nibName.xib from the folder of the assembly that defines the owner's class, else
		/// from the program's folder (AppContext.BaseDirectory); the owner is its File's Owner (id -2).
		/// </summary>
		public static bool Load (string nibName, NSObject owner)
		{
			string file = new[] { Path.GetDirectoryName (owner.GetType ().Assembly.Location), AppContext.BaseDirectory }
				.Where (dir => !string.IsNullOrEmpty (dir))
				.Select (dir => Path.Combine (dir, nibName + ".xib"))
				.FirstOrDefault (File.Exists);
			if (file == null) {
				NSObject.Log ("NibLoader: " + nibName + ".xib not found");
				return false;
			}
			var objects = new Dictionary<string, NSObject> { ["-2"] = owner };
			var created = new List<NSObject> ();
			var connections = new List<(NSObject source, XElement connection)> ();
			XElement root = XDocument.Load (file).Root.Element ("objects");
			foreach (XElement element in root.Elements ())
				Create (element, null, null, owner, objects, created, connections);

			foreach (var (source, connection) in connections.Where (c => c.source != null)) {
				NSObject destination = objects[(string)connection.Attribute (connection.Name == "action" ? "target" : "destination")];
				if (connection.Name == "outlet")
					SetOutlet (source, (string)connection.Attribute ("property"), destination);
				else if (connection.Name == "action") {
					var item = (NSMenuItem)source;
					item.Target = destination;
					item.Action = (string)connection.Attribute ("selector");
				}
			}
			foreach (NSObject obj in created.Append (owner))
				obj.AwakeFromNib ();
			return true;
		}

		static void Create (XElement element, NSObject parent, NSWindow window, NSObject owner,
			Dictionary<string, NSObject> objects, List<NSObject> created, List<(NSObject, XElement)> connections)
		{
			string id = (string)element.Attribute ("id");
			NSObject obj = null;
			if (id == "-2")
				obj = owner;
			else if (id != null && Classes.TryGetValue (element.Name.LocalName, out Type type)) {
				string customClass = (string)element.Attribute ("customClass");
				if (customClass != null)
					type = FindClass (customClass, owner.GetType ().Assembly)
						?? throw new InvalidOperationException ("NibLoader: no class is registered as " + customClass);
				obj = Instantiate (type, archived: element.Name != "customObject");
				created.Add (obj);
				objects[id] = obj;
				string title = (string)element.Attribute ("title");
				switch (obj) {
				case NSMenu menu:
					menu.Title = title ?? "";
					if (parent is NSMenuItem owningItem)
						owningItem.Submenu = menu;
					if ((string)element.Attribute ("systemMenu") == "main")
						NSApplication.SharedApplication.MainMenu = menu;
					break;
				case NSMenuItem item:
					item.Title = title ?? "";
					item.KeyEquivalent = (string)element.Attribute ("keyEquivalent") ?? "";
					item.Tag = (int?)element.Attribute ("tag") ?? 0;
					(parent as NSMenu)?.AddItem (item);
					break;
				case NSWindow w:
					w.Title = title ?? "";
					window = w;
					break;
				case WebView webView when window != null:
					webView.Window = window;
					window.webViews.Add (webView);
					break;
				}
			}
			foreach (XElement child in element.Elements ()) {
				if (child.Name == "connections")
					connections.AddRange (child.Elements ().Select (c => (obj, c)));
				else
					Create (child, obj ?? parent, window, owner, objects, created, connections);
			}
		}

		/// <summary>
		/// Objects archived in a nib (windows, views, menus) are made with their initWithCoder:
		/// constructor when they have one; custom objects with their constructor without arguments.
		/// </summary>
		static NSObject Instantiate (Type type, bool archived)
		{
			ConstructorInfo coder = type.GetConstructor (Members & ~BindingFlags.DeclaredOnly, new[] { typeof (NSCoder) });
			if (coder?.GetCustomAttribute<ExportAttribute> ()?.Selector != "initWithCoder:")
				coder = null;
			ConstructorInfo plain = type.GetConstructor (Members & ~BindingFlags.DeclaredOnly, Type.EmptyTypes);
			ConstructorInfo handle = type.GetConstructor (Members & ~BindingFlags.DeclaredOnly, new[] { typeof (IntPtr) });
			if (archived && coder != null || plain == null && coder != null)
				return (NSObject)coder.Invoke (BindingFlags.DoNotWrapExceptions, null, new object[] { new NSCoder () }, null);
			if (plain != null)
				return (NSObject)plain.Invoke (BindingFlags.DoNotWrapExceptions, null, null, null);
			if (handle != null)
				return (NSObject)handle.Invoke (BindingFlags.DoNotWrapExceptions, null, new object[] { IntPtr.Zero }, null);
			throw new InvalidOperationException ("NibLoader: " + type + " has no constructor the loader can call");
		}

		static Type FindClass (string name, Assembly first)
		{
			Assembly appKit = typeof (NSObject).Assembly;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies ().Prepend (first)) {
				// Only assemblies built against this one can hold classes for a nib.
				if (assembly.IsDynamic || assembly != appKit && !assembly.GetReferencedAssemblies ().Any (r => r.Name == appKit.GetName ().Name))
					continue;
				Type[] types;
				try {
					types = assembly.GetTypes ();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types.Where (t => t != null).ToArray ();
				}
				Type found = types.FirstOrDefault (t => t.GetCustomAttribute<RegisterAttribute> (false)?.Name == name);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>Sets the property the outlet names ([Outlet("name")], or the property's own name), private ones too.</summary>
		static void SetOutlet (NSObject target, string name, NSObject value)
		{
			for (Type t = target.GetType (); t != null; t = t.BaseType)
				foreach (PropertyInfo p in t.GetProperties (Members))
					if (p.SetMethod != null && (p.GetCustomAttribute<OutletAttribute> ()?.Name ?? p.Name).Equals (name, StringComparison.OrdinalIgnoreCase)) {
						p.SetValue (target, value);
						return;
					}
			throw new InvalidOperationException ("NibLoader: " + target.GetType () + " has no outlet " + name);
		}

		/// <summary>The method of the type (or of a base type) marked [Action] or [Export] with the selector.</summary>
		internal static MethodInfo FindSelector (Type type, string selector)
		{
			for (Type t = type; t != null; t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods (Members))
					if (m.GetCustomAttribute<ActionAttribute> ()?.Selector == selector || m.GetCustomAttribute<ExportAttribute> ()?.Selector == selector)
						return m;
			return null;
		}
	}
}
