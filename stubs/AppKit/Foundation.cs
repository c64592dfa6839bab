// Plain stand-in for macOS Foundation (and ObjCRuntime), not the real thing: only the members the
// client and the upload plug-in call, done in plain C# so they can run where there is no macOS.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using AppKit;

namespace ObjCRuntime
{
	public interface INativeObject
	{
		IntPtr Handle { get; }
	}
}

namespace Foundation
{
	/// <summary>Names a class for the nib loader (the class name a .xib's customClass gives).</summary>
	[AttributeUsage (AttributeTargets.All)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name) { Name = name; }
		public string Name { get; set; }
	}

	/// <summary>A property the nib loader sets to the object a .xib outlet points at.</summary>
	[AttributeUsage (AttributeTargets.All)]
	public class OutletAttribute : Attribute
	{
		public OutletAttribute () { }
		public OutletAttribute (string name) { Name = name; }
		public string Name { get; set; }
	}

	/// <summary>A method that a selector (a menu item's action) is sent to.</summary>
	[AttributeUsage (AttributeTargets.All)]
	public class ActionAttribute : Attribute
	{
		public ActionAttribute (string selector) { Selector = selector; }
		public string Selector { get; set; }
	}

	[AttributeUsage (AttributeTargets.All)]
	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector) { Selector = selector; }
		public string Selector { get; set; }
	}

	public class NSObject : ObjCRuntime.INativeObject, IDisposable
	{
		static long lastHandle;

		public NSObject () : this (IntPtr.Zero) { }

		public NSObject (IntPtr handle)
		{
			// No native object stands behind this one; the handle is only a unique number.
			Handle = handle != IntPtr.Zero ? handle : (IntPtr)Interlocked.Increment (ref lastHandle);
		}

		public IntPtr Handle { get; }

		/// <summary>Called by the nib loader once every outlet and action of the nib is connected.</summary>
		public virtual void AwakeFromNib () { }

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing) { }

		/// <summary>The stand-in's log: the standard error and System.Diagnostics.Trace.</summary>
		internal static void Log (string message)
		{
			Console.Error.WriteLine (message);
			Trace.WriteLine (message);
		}
	}

	public class NSCoder : NSObject { }

	public class NSAutoreleasePool : NSObject { }

	public class NSNotification : NSObject
	{
		public NSNotification (string name, NSObject obj)
		{
			Name = name;
			Object = obj;
		}

		public string Name { get; }
		public NSObject Object { get; }
	}

	public class NSBundle : NSObject
	{
		public static NSBundle MainBundle { get; } = new NSBundle ();

		/// <summary>The program: its apphost beside the entry assembly, else the entry assembly.</summary>
		public string ExecutablePath {
			get {
				Assembly entry = Assembly.GetEntryAssembly ();
				if (entry == null)
					return Environment.ProcessPath;
				string host = Path.Combine (AppContext.BaseDirectory, entry.GetName ().Name);
				return File.Exists (host) ? host : entry.Location;
			}
		}

		/// <summary>The program's folder (there is no bundle's Contents/Resources here).</summary>
		public string ResourcePath => Path.TrimEndingDirectorySeparator (AppContext.BaseDirectory);

		/// <summary>Loads nibName.xib with owner as its File's Owner; see NibLoader for where it looks.</summary>
		public static bool LoadNib (string nibName, NSObject owner)
		{
			return NibLoader.Load (nibName, owner);
		}
	}

	public class NSData : NSObject
	{
		byte[] bytes;

		public static NSData FromArray (byte[] buffer)
		{
			return new NSData { bytes = (byte[])buffer.Clone () };
		}

		public long Length => bytes.Length;

		public byte[] ToArray ()
		{
			return (byte[])bytes.Clone ();
		}

		public override string ToString ()
		{
			return Encoding.UTF8.GetString (bytes);
		}
	}

	public enum NSStringEncoding : ulong
	{
		UTF8 = 4,
	}

	public class NSString : NSObject
	{
		readonly string value;

		public NSString (string str)
		{
			value = str ?? throw new ArgumentNullException (nameof (str));
		}

		public static explicit operator NSString (string str) => str == null ? null : new NSString (str);
		public static implicit operator string (NSString str) => str?.value;

		public NSData Encode (NSStringEncoding enc, bool allowLossyConversion = false)
		{
			if (enc != NSStringEncoding.UTF8)
				throw new NotSupportedException ("NSString.Encode: only UTF8 is done by this stand-in");
			return NSData.FromArray (Encoding.UTF8.GetBytes (value));
		}

		public override string ToString () => value;
	}

	public class NSUrl : NSObject
	{
		readonly Uri uri;

		public NSUrl (string urlString)
		{
			uri = new Uri (urlString, UriKind.Absolute);
			AbsoluteString = urlString;
		}

		public static NSUrl FromFilename (string path)
		{
			return new NSUrl (new Uri (System.IO.Path.GetFullPath (path)).AbsoluteUri);
		}

		public string AbsoluteString { get; }

		public string Path => uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString (uri.AbsolutePath);

		public override string ToString () => AbsoluteString;
	}

	public class NSUrlRequest : NSObject
	{
		public NSUrlRequest (NSUrl url)
		{
			Url = url;
			HttpMethod = "GET";
		}

		public NSUrl Url { get; }
		public string HttpMethod { get; protected set; }
		public NSData Body { get; protected set; }
	}

	public class NSMutableUrlRequest : NSUrlRequest
	{
		public NSMutableUrlRequest (NSUrl url) : base (url) { }

		public new string HttpMethod {
			get => base.HttpMethod;
			set => base.HttpMethod = value;
		}

		public new NSData Body {
			get => base.Body;
			set => base.Body = value;
		}
	}

	/// <summary>
	/// A repeating timer. It fires on a thread-pool thread (System.Threading.Timer), not on a main
	/// run loop; one firing runs at a time.
	/// </summary>
	public class NSTimer : NSObject
	{
		readonly object firing = new object ();
		Action<NSTimer> block;
		Timer timer;
		volatile bool valid;

		public static NSTimer CreateRepeatingScheduledTimer (TimeSpan interval, Action<NSTimer> block)
		{
			var t = new NSTimer { block = block, valid = true };
			t.timer = new Timer (_ => t.Fire (), null, interval, interval);
			return t;
		}

		public bool IsValid => valid;

		public void Fire ()
		{
			lock (firing) {
				if (valid)
					block (this);
			}
		}

		public void Invalidate ()
		{
			valid = false;
			timer?.Dispose ();
		}
	}
}
