/*
 * Keeps the client's settings as a flat map of dotted keys, reads them from an XML file in the
 * user's or the common application-data folder, and writes them back to the user file. It also
 * reports the product version and a MAC-derived terminal id, and holds runtime flags and values
 * shared across the program. Manager name, port and WebSocket mode can be overridden from the
 * command line through setManagerParameters. A separate static class installs an AppKit local
 * event monitor that turns macOS key codes into scancodes and passes them to
 * SpiceGlue.SpiceKeyEvent. ReadConfigFromFile must run before SaveConfigToFile or the printer
 * methods, because it is what first fills sharedPrintersInConfigFile.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Threading;
using AppKit;
using Foundation;

namespace monoRensaRiaClient {
/// Global scope variables like configuration parameters
class Global {
	public const string PROGRAM_NAME = "rensaRiaClient";
	/// <summary>
	/// Filled on first request and reused afterwards; a null or empty value means "not computed
	/// yet".
	/// </summary>
	private static string CachedProgramVersion = null;
	private static string CachedProgramShortVersion = null;
	private static string CachedTerminalId = null;

	/// <summary>
	/// Each key is the element path plus the attribute name, joined with dots, exactly as
	/// SaveConfigToFile writes it and ReadConfigFromFile rebuilds it. The seeded entries hold empty
	/// strings, so getters return their fallbacks, but ReadConfigFromFile replaces the whole map,
	/// and keys missing from the file then become absent.
	/// </summary>
	static private Dictionary<string, string> Config = new Dictionary<string, string>
	{
		{"Configuration.Server.name", String.Empty },
		{"Configuration.Server.port", String.Empty },
		{"Configuration.Server.isWebSocket", String.Empty },
		{"Configuration.Network.useWebProxy", String.Empty },
		{"Configuration.Network.WebProxyName", String.Empty },
		{"Configuration.Network.WebProxyPort", String.Empty },
		{"Configuration.Network.WebProxyUser", String.Empty },
		{"Configuration.Network.WebProxyPass", String.Empty },
		{"Configuration.Preferences.fullScreen", String.Empty }
	};

	private const string HOST_NAME_KEY = "Configuration.Server.name";
	private const string HOST_PORT_KEY = "Configuration.Server.port";
	private const string HOST_ISWEBSOCKET_KEY = "Configuration.Server.isWebSocket";
	private const string USE_WEBPROXY_KEY = "Configuration.Network.useWebProxy";
	private const string PROXY_NAME_KEY = "Configuration.Network.WebProxyName";
	private const string PROXY_PORT_KEY = "Configuration.Network.WebProxyPort";
	private const string PROXY_USER_KEY = "Configuration.Network.WebProxyUser";
	private const string PROXY_PASS_KEY = "Configuration.Network.WebProxyPass";
	/// <summary>
	/// Not a key in Config: it is compared against the element path of text nodes, so each
	/// &lt;name&gt; text under Configuration/SharedPrinters becomes a printer entry.
	/// </summary>
	private const string SHARED_PRINTER_KEY = "Configuration.SharedPrinters.name";
	private const string FULLSCREEN_KEY = "Configuration.Preferences.fullScreen";

	/// <summary>
	/// Once set, GetManagerName, GetManagerPort and GetIsWebSocket ignore Config entirely, while
	/// the matching setters still write to Config and so still reach the saved file.
	/// </summary>
	private static bool haveManagerParameters=false;
	private static string paramFlexManager;
	private static uint paramFlexManagerPort;
	private static bool paramFlexWebSocket;

	static string GetConfigDir() {
		string t = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		if (string.IsNullOrEmpty(t)) { Program.log.Error("Could not get ApplicationData environment variable used to acces config file "); }
		// Example: with product version 2.3 the user file lives in "<ApplicationData>/rensaRia
		// Client 2.3/config.xml", so a change of major or minor version starts from a fresh
		// directory.
		return t + Path.DirectorySeparatorChar + "rensaRia Client " + GetProgramShortVersion();
	}
	/// <summary>
	/// Only ReadConfigFromFile reads from here, as a fallback; nothing is ever written to this
	/// folder.
	/// </summary>
	static string GetConfigDirDefault() {
		string t = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		if (string.IsNullOrEmpty(t)) { Program.log.Error("Could not get CommonApplicationData environment variable used to acces config file "); }
		return t + Path.DirectorySeparatorChar + "rensaRia Client " + GetProgramShortVersion();
	}
	static string GetConfigFileName() {
		return GetConfigDir() + Path.DirectorySeparatorChar + "config.xml";
	}
	static string GetConfigFileNameDefault() {
		return GetConfigDirDefault() + Path.DirectorySeparatorChar + "defaultConfig.xml";
	}

	public static bool isManagerFromCLIParams() { return haveManagerParameters; }
	public static void setManagerParameters(string flexManager, uint flexManagerPort, bool flexWebSocket) {
		haveManagerParameters = true;
		paramFlexManager = flexManager;
		paramFlexManagerPort = flexManagerPort;
		paramFlexWebSocket = flexWebSocket;
	}

	public static string GetManagerName() {
		if (haveManagerParameters) return paramFlexManager;
		if (!Config.ContainsKey(HOST_NAME_KEY)) return "";
		return Config[HOST_NAME_KEY];
	}
	public static void SetManagerName(string v) { Config[HOST_NAME_KEY] = v; }

	public static uint GetManagerPort() {
		if (haveManagerParameters) return paramFlexManagerPort;
		// Falls back to 443 when the key is missing; a present but empty, non-numeric, negative or
		// too-large value throws inside Convert and also ends at 443, with a warning. Example:
		// "8443" gives 8443, while "" gives 443.
		string p = "443";
		if (Config.ContainsKey(HOST_PORT_KEY)) p = Config[HOST_PORT_KEY];
		try {
			return Convert.ToUInt32(p);
		} catch (Exception) {
			Program.log.WarnFormat("Bad port number in config file: {0}. Defaulting to 443", p);
			return 443;
		}
	}
	public static void SetManagerPort(uint v) { Config[HOST_PORT_KEY] = v.ToString(); }

	public static bool GetIsWebSocket() {
		if (haveManagerParameters) return paramFlexWebSocket;
		if (!Config.ContainsKey(HOST_ISWEBSOCKET_KEY)) return false;
		// Only a literal "y" or "Y" counts as true, so "yes" or "true" read as false.
		return "y".Equals(Config[HOST_ISWEBSOCKET_KEY]) || "Y".Equals(Config[HOST_ISWEBSOCKET_KEY]);
	}
	public static void SetIsWebSocket(bool v) { Config[HOST_ISWEBSOCKET_KEY] = v ? "y" : "n"; }

	public static bool GetUseWebProxy() {
		if (!Config.ContainsKey(USE_WEBPROXY_KEY)) return false;
		return "y".Equals(Config[USE_WEBPROXY_KEY]) || "Y".Equals(Config[USE_WEBPROXY_KEY]);
	}
	public static void SetUseWebProxy(bool v) { Config[USE_WEBPROXY_KEY] = v ? "y" : "n"; }

	public static string GetProxyName() {
		if (!Config.ContainsKey(PROXY_NAME_KEY)) return "";
		return Config[PROXY_NAME_KEY];
	}
	public static void SetProxyName(string v) { Config[PROXY_NAME_KEY] = v; }

	public static uint GetProxyPort() {
		string p = "80";
		if (Config.ContainsKey(PROXY_PORT_KEY)) p = Config[PROXY_PORT_KEY];
		try {
			return Convert.ToUInt32(p);
		} catch (Exception) {
			Program.log.WarnFormat("Bad proxy port number in config file: {0}. Defaulting to 80", p);
			return 80;
		}
	}
	public static void SetProxyPort(uint v) { Config[PROXY_PORT_KEY] = v.ToString(); }

	public static string GetProxyUser() {
		if (!Config.ContainsKey(PROXY_USER_KEY)) return "";
		return Config[PROXY_USER_KEY];
	}
	public static void SetProxyUser(string v) { Config[PROXY_USER_KEY] = v; }

	public static string GetProxyPass() {
		if (!Config.ContainsKey(PROXY_PASS_KEY)) return "";
		return Config[PROXY_PASS_KEY];
	}
	public static void SetProxyPass(string v) { Config[PROXY_PASS_KEY] = v; }

	public static bool GetIsFullScreen() {
		// A missing key means full screen, but an empty value, such as the seeded one, reads as
		// false.
		if (!Config.ContainsKey(FULLSCREEN_KEY)) return true;
		return "y".Equals(Config[FULLSCREEN_KEY]) || "Y".Equals(Config[FULLSCREEN_KEY]);
	}
	public static void SetIsFullScreen(bool v) { Config[FULLSCREEN_KEY] = v ? "y" : "n"; }

	public static void SaveConfigToFile() {
		Program.log.Info("Global.SaveConfigToFile()");
		Dictionary<string, string> c = Config;
		XmlWriterSettings xws = new XmlWriterSettings();
		xws.Indent = true; xws.CloseOutput = true;
		Directory.CreateDirectory(GetConfigDir());

		// Each key is written as an attribute, and l tracks the elements currently open. Trace:
		// Configuration.Server.name opens Configuration and Server and adds name;
		// Configuration.Server.port matches both open elements and adds port to Server;
		// Configuration.Network.useWebProxy matches one, closes Server, then opens Network.
		// Attributes go on the element opened for the most recent key.
		using (XmlWriter xw = XmlWriter.Create(GetConfigFileName(), xws)) {
			xw.WriteStartDocument();
			List<string> l = new List<string>();
			foreach (string k in c.Keys) {
				string v = c[k]; string[] rk = k.Split('.');
				int commonL = 0; foreach (string e in l) { if (rk[commonL].Equals(e)) commonL++; }
				for (int i = l.Count; i > commonL; i--) { xw.WriteEndElement(); l.RemoveAt(l.Count - 1); }
				for (; commonL < rk.Length - 1; commonL++) { xw.WriteStartElement(rk[commonL]); l.Add(rk[commonL]); }
				xw.WriteAttributeString(rk[rk.Length - 1], v);
			}
			// Leaves the outermost element (Configuration) open, or opens it when there were no
			// settings, so the SharedPrinters block is written inside it; WriteEndDocument then
			// closes whatever is still open.
			while (l.Count > 1) { xw.WriteEndElement(); l.RemoveAt(l.Count - 1); }
			if (l.Count == 0) xw.WriteStartElement("Configuration");
			xw.WriteStartElement("SharedPrinters");
			// Throws if sharedPrintersInConfigFile is still null, which is the case until
			// ReadConfigFromFile has run.
			foreach (string v in sharedPrintersInConfigFile) xw.WriteElementString("name", v);
			xw.WriteEndDocument(); xw.Flush(); xw.Close();
		}
	}
	public static void ReadConfigFromFile() {
		Program.log.Info("Global.LoadConfigFromFile()");
		Dictionary<string, string> newConfig = new Dictionary<string, string>();
		List<string> newPrinters = new List<string>();
		try {
			string fileName = GetConfigFileName();
			// Order of lookup: the user file, then the common default file, and with neither the
			// result is an empty map, so every getter returns its fallback.
			bool found = true;
			if (!File.Exists(fileName)) {
				Program.log.WarnFormat("Could not read user config file {0}", fileName);
				fileName = GetConfigFileNameDefault();
				Program.log.WarnFormat("Reading system default configuration: {0}", fileName);
				if (!File.Exists(fileName)) {
					Program.log.WarnFormat("Could not read system default configuration: {0}", fileName);
					found = false;
				}
			}
			if (found) {
				XmlReaderSettings xrs = new XmlReaderSettings(); xrs.CloseInput = true;
				using (XmlReader xr = XmlReader.Create(fileName)) {
					List<string> path = new List<string>();
					while (xr.Read()) { 
						switch (xr.NodeType) {
							case XmlNodeType.Element:
								// Depth counts ancestors, so trimming path to Depth and adding the
								// name leaves the chain from the root. Example: for
								// <Configuration><Server name="h"/>, Server sits at depth 1, path
								// becomes Configuration, Server and the entry is
								// Configuration.Server.name = "h".
								path.RemoveRange(xr.Depth, path.Count - xr.Depth);
								path.Add(xr.Name);
								if (xr.MoveToFirstAttribute()) {
									do {
										string[] a = path.ToArray();
										string k = string.Join(".", a) + "." + xr.Name;
										newConfig[k] = xr.Value;
									} while (xr.MoveToNextAttribute());
								}
								break;
							case XmlNodeType.Text:
								// Text inside <name> is read while path still ends in that
								// element, so it matches SHARED_PRINTER_KEY; a repeated printer
								// name is stored only once.
								string[] p = path.ToArray();
								if (string.Join(".", p).Equals(SHARED_PRINTER_KEY) 
								&& !newPrinters.Contains(xr.Value)) {
									newPrinters.Add(xr.Value);
								}
								break;
						}
					}
					xr.Close();
				}
			}
		} catch (Exception ex) {
			Program.log.ErrorFormat("ERROR reading config file {0}", GetConfigFileName());
			Program.log.ErrorFormat(ex.ToString());
			// A failure anywhere discards every setting read so far, but printer names collected
			// before the failure are kept.
			newConfig = new Dictionary<string, string>();
		}
		Config = newConfig;
		sharedPrintersInConfigFile = newPrinters;
	}
	public static bool CheckConfig() {
		// With command-line manager parameters those values are checked instead of the file. A
		// port of 0 can only come from a literal "0" or from the command line, because unreadable
		// values already turn into 443.
		if (string.IsNullOrWhiteSpace(GetManagerName())) {
			return false;
		}
		if (GetManagerPort() == 0) {
			return false;
		}
		return true;
	}

	public static string GetProgramVersion() {
		if (string.IsNullOrEmpty(CachedProgramVersion)) {
			System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// Uses the product version parts of the running assembly's file, so 2.3.1.x yields
			// "2.3.1"; the revision part is dropped.
			CachedProgramVersion = string.Format("{0}.{1}.{2}", fileVersionInfo.ProductMajorPart, fileVersionInfo.ProductMinorPart, fileVersionInfo.ProductBuildPart);
		}

		return CachedProgramVersion;
	}

	public static string GetProgramShortVersion() {
		if (string.IsNullOrEmpty(CachedProgramShortVersion)) {
			System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// This major.minor string also names the config folders, so each minor release reads
			// and writes its own files.
			CachedProgramShortVersion = string.Format("{0}.{1}", fileVersionInfo.ProductMajorPart, fileVersionInfo.ProductMinorPart);
		}

		return CachedProgramShortVersion;
	}

	/// <summary>
	/// Needs at least 12 characters and takes only the first 12, inserting a colon after each pair:
	/// "001122AABBCC" becomes "00:11:22:AA:BB:CC", and "NoMACAddress" becomes "No:MA:CA:dd:re:ss".
	/// </summary>
	private static string ToMAC(string nocolons) {
		return
			nocolons.Substring(0, 2) + ":" +
			nocolons.Substring(2, 2) + ":" +
			nocolons.Substring(4, 2) + ":" +
			nocolons.Substring(6, 2) + ":" +
			nocolons.Substring(8, 2) + ":" +
			nocolons.Substring(10, 2);
	}

	public static string GetPhysicalID() {
		string maxMAC = "";
		if (string.IsNullOrEmpty(CachedTerminalId)) {
			// Keeps the address that sorts greatest under string.CompareTo across all interfaces.
			// Interfaces with no address give an empty string, which never wins, so the same
			// machine yields the same id whatever order the interfaces are listed in.
			foreach (System.Net.NetworkInformation.NetworkInterface b in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
				string currentMAC = b.GetPhysicalAddress().ToString();
				if (maxMAC.CompareTo(currentMAC) < 0) maxMAC = currentMAC;
			}
			if (maxMAC.Equals("")) maxMAC = "NoMACAddress";
			CachedTerminalId = ToMAC(maxMAC);
			Program.log.InfoFormat("Detected Terminal Id: {0}", CachedTerminalId);
		}
		return CachedTerminalId;
	}

	/// <summary>
	/// Runtime state read and written by other parts of the program; apart from
	/// sharedPrintersInConfigFile none of it goes to the config file.
	/// </summary>
	public static DesktopSecurityConfiguration securityConfig=new DesktopSecurityConfiguration();
	public static bool connectionLost = false;
	public static bool inactivityClose = false;
	public static bool connectionEnded = false;
	public static bool programExiting = false;
	public static DesktopSecurityConfiguration secParams;
	public static bool isFullscreen;
	public static bool showFPS;
	public static Screens.SpiceConnectionParameters conConfig;
	public static string flexUser;
	public static string flexPassword;
	public static string flexManager;
	public static uint flexManagerPort;
	public static bool flexWebSocket;
	public static uint maxIdleTime;
	public static bool flexClientMode;
	public static bool openConfigureScreen;
	public static string windowTitle;
	public static List<string> sharedPrintersInConfigFile;

	/// <summary>
	/// The list is changed before the SpiceGlue call and is left changed whatever that call
	/// returns. Add accepts duplicates, and Remove drops only the first matching entry.
	/// </summary>
	public static int requestSharePrinter(string printerName) {
		sharedPrintersInConfigFile.Add(printerName);
		return SpiceGlue.sharePrinter(printerName);
	}
	public static int requestUnsharePrinter(string printerName) {
		sharedPrintersInConfigFile.Remove(printerName);
		return SpiceGlue.unsharePrinter(printerName);
	}
}

public static class KeyboardMessageFilterManager
{
		private static NSObject _eventMonitor = null;

		/// <summary>
		/// Indexed by the macOS virtual key code; each entry is the scancode sent to SpiceGlue, and
		/// -1 marks a key that sends nothing.
		/// </summary>
		private static readonly int[] keymap_osx2xtkbd = {
			30,
			31,
			32,
			33,
			35,
			34,
			44,
			45,
			46,
			47,
			41,
			48,
			16,
			17,
			18,
			19,
			21,
			20,
			2,
			3,
			4,
			5,
			7,
			6,
			13,
			10,
			8,
			12,
			9,
			11,
			27,
			24,
			22,
			26,
			23,
			25,
			28,
			38,
			36,
			40,
			37,
			39,
			43,
			51,
			53,
			49,
			50,
			52,
			15,
			57,
			86,
			14,
			-1,
			1,
			348,
			347,
			42,
			58,
			56,
			29,
			54,
			312,
			285,
			349,
			259,
			83,
			-1,
			55,
			-1,
			78,
			-1,
			69,
			304,
			302,
			288,
			309,
			284,
			-1,
			74,
			375,
			260,
			89,
			82,
			79,
			80,
			81,
			75,
			76,
			77,
			71,
			90,
			72,
			73,
			125,
			-1,
			92,
			63,
			64,
			65,
			61,
			66,
			67,
			-1,
			87,
			120,
			93,
			85,
			94,
			-1,
			68,
			349,
			88,
			-1,
			95,
			338,
			327,
			329,
			339,
			62,
			335,
			60,
			337,
			59,
			331,
			333,
			336,
			328,
		};

		/// <summary>
		/// Last known pressed state per key code, the same size as the table, used to decide press
		/// or release on FlagsChanged events.
		/// </summary>
		static bool[] isPressedVK = new bool[keymap_osx2xtkbd.Length];

		public static NSEvent keyEventHandler(NSEvent e) {
			Program.log.DebugFormat("----------> keyEventHandler: KeyCode {0}", e.KeyCode);
			// Codes beyond the table or mapped to -1 are only logged. In every case the event is
			// returned, so AppKit still delivers it to the application.
			if (e.KeyCode >= keymap_osx2xtkbd.Length) {
				Program.log.DebugFormat("----------> keyEventHandler: Received KeyCode {0}=0x{0:X} out of range of translation table", e.KeyCode);
			} else {
				int scancode = keymap_osx2xtkbd[e.KeyCode];
				if (scancode == -1) {
					Program.log.DebugFormat("----------> keyEventHandler: No scancode for KeyCode {0}=0x{0:X}", e.KeyCode);
				} else if (e.Type == NSEventType.KeyDown) {
					isPressedVK[e.KeyCode] = true;
					Program.log.DebugFormat("Sending spiceKeyEvent KeyDOWN: {0}=0x{0:X}", scancode);
					SpiceGlue.SpiceKeyEvent(1, scancode);
				} else if (e.Type == NSEventType.KeyUp) {
					isPressedVK[e.KeyCode] = false;
					Program.log.DebugFormat("Sending spiceKeyEvent KeyUP: {0}=0x{0:X}", scancode);
					SpiceGlue.SpiceKeyEvent(0, scancode);
				} else if (e.Type == NSEventType.FlagsChanged) {
					short state;
					int mask = 0;
					bool extended = false;
					switch (e.KeyCode) {
						case 56:
						case 60: /* Shift */
							mask = 1 << 17;
							break;
						case 55: /* CMD */
							mask = 1 << 20;
							break;
						case 58: /* Alt */
							mask = 1 << 19;
							break;
						case 59: /* Ctrl */
							mask = 1 << 18;
							break;
						case 57: /* Caps Lock */
							mask = 1 << 16;
							extended = true;
							break;
					}
					if (mask != 0) {
						if (((int)e.ModifierFlags & mask) != 0) {
							state = 1; /*press*/
							isPressedVK[e.KeyCode] = true;
						} else {
							state = 0; /*release*/
							isPressedVK[e.KeyCode] = false;
						}
					} else {
						state = isPressedVK[e.KeyCode] ? (short)0 : (short)1; /*swap*/
						isPressedVK[e.KeyCode] = !isPressedVK[e.KeyCode];
					}
					// Caps Lock is always sent as a press followed by a release, so each flags
					// change counts as one toggle on the remote side, whatever the computed state
					// was.
					if (extended) {
						SpiceGlue.SpiceKeyEvent(1, scancode);
						SpiceGlue.SpiceKeyEvent(0, scancode);
					} else {
						Program.log.DebugFormat("Sending spiceKeyEvent FlagsChanged: {0}=0x{0:X}", scancode);
						SpiceGlue.SpiceKeyEvent(state, scancode);
					}
				}
			}
			return e;
		}

	/// <summary>
	/// A local monitor sees only events aimed at this application. Pair every call with
	/// disableSpiceKeyboard, because the field keeps just the most recent monitor.
	/// </summary>
	public static void enableSpiceKeyboard(Screens.ViewerScreen v) {
		Program.log.DebugFormat("enableSpiceKeyboard");
		NSEventMask mask = NSEventMask.KeyDownMask | NSEventMask.KeyUpMask | NSEventMask.FlagsChangedMask;
		LocalEventHandler handler = new LocalEventHandler (keyEventHandler);
		_eventMonitor = NSEvent.AddLocalMonitorForEventsMatchingMask (mask, handler);
	}

	public static void disableSpiceKeyboard() {
		// Clearing the field makes a second call do nothing, so calling it when no monitor is
		// installed is a no-op.
		if (_eventMonitor != null) {
			NSEvent.RemoveMonitor (_eventMonitor);
			_eventMonitor = null;
		}
	}
}

}
