/*
 * Talks to the manager's web service using JSON POSTs over HTTPS. It covers three steps: the
 * auth-mode step, the desktop list step and the desktop connection data step. The request and
 * response classes map field by field onto the JSON bodies through Newtonsoft.Json. Every call
 * goes through Post, which sends UTF-8 JSON with a ten second timeout and rethrows network
 * failures after logging them. The constructor sets process-wide proxy state, so the last
 * FlexManager built decides the proxy for every request. Both desktop calls poll while the manager
 * answers Pending, until another answer arrives or Global.programExiting is set.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using System.Net;
using System.Net.Security;
using System.IO;

using log4net;
using monoRensaRiaClient.Resources;
using System.Text;
using System.Threading;
using monoRensaRiaClient.Screens;

namespace monoRensaRiaClient
{
	public class AuthModeResponse 
	{
		/// <summary>
		/// StringEnumConverter reads and writes these enums as their member names rather than as
		/// numbers.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public statusType status; 
		[JsonConverter(typeof(StringEnumConverter))]
		public authenticationType auth_mode;
		public string message; 
	}

	//Request
	class AuthModeRequest 
	{
		public string hwaddress; //required
	}

	/// <summary>
	/// getDesktops fills desktops itself, either by parsing the message field or with a single
	/// placeholder entry.
	/// </summary>
	public class DesktopsResponse
	{
		public const string SelectDesktopStatus = "SelectDesktop";
		public const string ErrorStatus = "Error";
		public string status;
		public string message;
		public Desktop[] desktops;
	}

	public class Desktop
	{
		/// <summary>
		/// Either a property name taken from the manager's message object, or empty for the
		/// placeholder built on an OK answer.
		/// </summary>
		public string id;
		public string name;
	}

	public class DesktopsRequest
	{
		public string hwaddress; //Required
		public string username; //Required
		public string password;
	}

	public class DesktopDataResponse
	{
		public const string OKStatus = "OK";
		public const string SelectDesktopsStatus = "SelectDesktops";
		public const string ErrorStatus = "Error";
		public string status; // OK, SelectDesktop or Error
		public string presentation_proto; // OK
		public string spice_address; // OK
		public string spice_password; //OK
		public uint spice_port; //OK
		/// <summary>
		/// With Ignore, a null or missing use_ws leaves the field null, so "not sent" stays
		/// distinct from false.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool? use_ws; //OK
		public string message; //Error
		public uint inactivity_timeout; // OK
		/// <summary>
		/// These defaults come from field initializers, which run before Newtonsoft.Json fills the
		/// object, so any flag the manager omits stays enabled.
		/// </summary>
		public bool enable_usb_redir = true; // OK
		public bool enable_copy_paste_h2g = true; // OK
		public bool enable_copy_paste_g2h = true; // OK
		public bool enable_power_actions = true; // OK
		public bool enable_printing = true; // OK
		public bool enable_audio_playback = true; // OK
		public bool enable_audio_record = true; // OK
		public bool enable_video_streaming = true; // OK
	}

	/// <summary>
	/// Carries the inherited hwaddress, username and password plus the chosen desktop, and is
	/// posted to the same /vdi/desktop URL as the list request.
	/// </summary>
	public class DesktopDataRequest : DesktopsRequest
	{
		public string desktop;
	}


	/// <summary>
	/// Client of the manager's web service.
	/// It handles the authentication mode step and the desktop selection step (including retries while a desktop boots)
	/// </summary>
	public class FlexManager
	{
		/// <summary>
		/// Number of one-second waits between polls while a desktop is Pending; also the starting
		/// value of the on-screen countdown.
		/// </summary>
		private const int retrySeconds = 10;
		private string host;
		private uint port;

		private log4net.ILog log;
		/// <summary>
		/// Runs once per process, before the type is first used. With Expect100Continue off, a POST
		/// sends its body at once instead of waiting for a 100 Continue reply. The callback accepts
		/// a server certificate only when there are no SSL policy errors, and it applies to every
		/// request in the process.
		/// </summary>
		static FlexManager()
		{
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.ServerCertificateValidationCallback = 
				(sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
		}

		public FlexManager(string host, uint port, bool useWebProxy, string proxyName, uint proxyPort, string proxyUser, string proxyPass, ILog log)
		{
			this.host = host;
			this.port = port;
			this.log = log;

			// With user u, password p, proxy px and port 3128, SPICE_PROXY becomes u:p@px:3128
			// while the log shows u:********@px:3128. Without a user, only px:3128 is used and
			// credentials stay null. The WebProxy is built with bypassOnLocal true, so local
			// addresses skip the proxy.
			if (useWebProxy) {
				// Proxy server
				ICredentials credentials= null;
				StringBuilder proxyConfig = new StringBuilder();
				StringBuilder proxyLogMessage = new StringBuilder();

				if (!string.IsNullOrEmpty(proxyUser)) 
				{
					//Build proxy configuration
					proxyConfig.Append(proxyUser).Append(":").Append(proxyPass).Append("@");
					proxyLogMessage.Append(proxyUser).Append(":").Append("********").Append("@");

					credentials = new NetworkCredential(proxyUser, proxyPass);					
				}

				proxyConfig.Append(proxyName + ":" + proxyPort);
				proxyLogMessage.Append(proxyName + ":" + proxyPort);					

				//Configure C# web proxy
				WebRequest.DefaultWebProxy = new WebProxy(proxyName + ":" + proxyPort, true, null, credentials);

				//Set environment variable used by spice
				Environment.SetEnvironmentVariable("SPICE_PROXY", proxyConfig.ToString());					
				this.log.InfoFormat("Using SPICE_PROXY: {0}",proxyLogMessage);
			} else { // Reset proxy server
				//Configure C# web proxy
				WebRequest.DefaultWebProxy = null;

				//Set environment variable used by spice
				//null resets de variable
				Environment.SetEnvironmentVariable("SPICE_PROXY", null);					
				// The default proxy and SPICE_PROXY have both been cleared above, so a proxy set
				// by an earlier FlexManager no longer applies.
				this.log.InfoFormat("Using SPICE_PROXY: {0}","");
			}
		}

		/// <summary>
		/// Posts the terminal id as hwaddress to /vdi/authmode. A body that deserializes to null
		/// becomes a local Error response quoting the raw body. A server Error gets the localized
		/// Strings.Error prefix on its message. Exceptions from Post are not caught here.
		/// </summary>
		public AuthModeResponse getAuthMode(string terminalId)
		{	
			string jsonRequest = JsonConvert.SerializeObject(new AuthModeRequest {hwaddress = terminalId});
			string url = "https://" + host + ":" +  port + "/vdi/authmode";
			log.DebugFormat("FlexManager.getAuthMode(uri: {0}, request:  {1}", url, jsonRequest); 
			string jsonResponse = Post(url, jsonRequest);
			log.DebugFormat("FlexManager.getAuthMode() response:  {0}", jsonResponse); 
			AuthModeResponse ret = JsonConvert.DeserializeObject<AuthModeResponse>(jsonResponse);
			if (ret == null)
			{
				log.ErrorFormat("FlexManager.getAuthMode() got badly formatted response:  {0}", jsonResponse);
				return new AuthModeResponse() {
					status = statusType.Error,
					message = "Please check you are connecting to your rensaRia Host. Bad response from manager: \"" + jsonResponse + "\""
				};
			}
			if (ret.status == statusType.Error) 
			{
				ret.message = Strings.Error + ": " + ret.message;
			}

			return ret;
		}

		/// <summary>
		/// Loops until the answer is usable. For SelectDesktop, message holds a JSON object of id
		/// to name: {"7":"Lab"} gives one Desktop with id 7 and name Lab. For OK, the answer is
		/// replaced by one Desktop with an empty id, reported as SelectDesktop. For Pending, it
		/// waits retrySeconds and posts again. Any other status is logged and returned unchanged.
		/// </summary>
		public DesktopsResponse getDesktops(DesktopsRequest r, FormScreen form)
		{	
			string jsonRequest = JsonConvert.SerializeObject(r);
			// The request carries the password, so its content is kept out of the log.
			log.DebugFormat("FlexManager.getDesktops() request:  {0}", "*Message content is hidden*");
			DesktopsResponse ret;
			while (true)
			{
				string jsonResponse = Post("https://" + host + ":" +  port + "/vdi/desktop", jsonRequest);
				log.DebugFormat("FlexManager.getDesktops() response:  {0}", jsonResponse); 
				ret = JsonConvert.DeserializeObject<DesktopsResponse>(jsonResponse);
				if (ret == null)
				{
					log.ErrorFormat("FlexManager.getDesktops() got badly formatted response:  {0}", jsonResponse);
					return new DesktopsResponse() {
						status = DesktopsResponse.ErrorStatus,
						message = "Please check you are connecting to your rensaRia Host. Bad response from manager: \"" + jsonResponse + "\""
					};
				}

				List<Desktop> desktops = new List<Desktop>();
				if (DesktopsResponse.SelectDesktopStatus.Equals(ret.status))
				{
					foreach (JToken entry in JObject.Parse(ret.message).Children())
					{
						// Every child of a JObject is a JProperty, so the cast holds, and the
						// property order in message becomes the list order.
						JProperty prop = (JProperty) entry;
						Desktop d = new Desktop();
						d.id = prop.Name;
						d.name = prop.Value.ToString();
						desktops.Add(d);
					}
					ret.desktops = desktops.ToArray();	
					break;	// Normal exit
				} else if ("OK".Equals(ret.status)) {
					ret = new DesktopsResponse();
					ret.desktops = new Desktop[] {
						new Desktop {
							id = "",
							name = "Desktop"
						}
					};
					ret.status = DesktopsResponse.SelectDesktopStatus;
					break;	// Normal exit
				} else if ("Pending".Equals(ret.status))
				{
					log.Debug("Response status is Pending. Will retry request");
					// With retrySeconds at 10, the form shows 10, 9, ... 1 at one-second intervals
					// before the next request.
					for (int i = 0; i < retrySeconds; i++)
					{
						if (form != null)
						{
							string msg = string.Format(Strings.msg_desktop_is_booting, retrySeconds - i);
							form.showMessage(msg);
						}
						Thread.Sleep(1000);
					}
					// Checked only after a full wait; when the program is exiting, the Pending
					// response is returned as is.
					if (Global.programExiting)
						break;
					//Will retry request
				} else
				{
					log.WarnFormat("FlexManager.getDesktops() Error:  {0}", ret.message);
					break;	// Error Normal exit
				}
			}
			return ret;
		}

		/// <summary>
		/// Polls the same URL in the same way as getDesktops, but returns any non-Pending answer
		/// untouched for the caller to branch on status. The loop condition is checked after each
		/// Pending wait, so an exit request ends polling and returns the Pending response.
		/// </summary>
		public DesktopDataResponse getDesktopData(DesktopDataRequest req, FormScreen form)
		{ 
			string jsonRequest = JsonConvert.SerializeObject(req);
			log.DebugFormat("FlexManager.getDesktopData() request:  {0}", "*Message content is hidden*");
			DesktopDataResponse ret;
			do {
				string jsonResponse = Post("https://" + host + ":" +  port + "/vdi/desktop", jsonRequest);
				log.DebugFormat("FlexManager.getDesktopData() response:  {0}", "*Message content is hidden*");
				ret = JsonConvert.DeserializeObject<DesktopDataResponse>(jsonResponse);
				if (ret == null)
				{
					log.ErrorFormat("FlexManager.getDesktopData() got badly formatted response:  {0}", jsonResponse);
					// DesktopsResponse.ErrorStatus holds the same text as
					// DesktopDataResponse.ErrorStatus.
					return new DesktopDataResponse() {
						status = DesktopsResponse.ErrorStatus,
						message = "Please check you are connecting to your rensaRia Host. Bad response from manager: \"" + jsonResponse + "\""
					};
				} else if ("Pending".Equals(ret.status))
				{
					//boot desktop and keep on trying. Show booting desktop messages.
					log.Debug("Response status is Pending. Will retry request");
					for (int i = 0; i < retrySeconds; i++)
					{
						if (form != null)
						{
							string msg = string.Format(Strings.msg_desktop_is_booting, retrySeconds - i);
							form.showMessage(msg);
						}
						Thread.Sleep(1000);
					}
				} else
				{
					break;
				}
			}
			while (!Global.programExiting);
			return ret;
		}

		/// <summary>
		/// Sends jsonContent as a UTF-8 application/json POST and returns the whole response body
		/// as one string.
		/// </summary>
		private string Post(string url, string jsonContent)
		{ 
		    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";

			// One 10 s limit covers waiting for the response, each stream read or write, and how
			// long the pooled connection may sit idle.
			int timeout = 10000; //10 seconds
			request.Timeout = timeout;
			request.ReadWriteTimeout = timeout;
			request.ServicePoint.MaxIdleTime = timeout;

			byte[] postBytes = new UTF8Encoding().GetBytes(jsonContent);
			// ContentLength must be the byte count of the UTF-8 encoding, which differs from
			// jsonContent.Length once non-ASCII text appears.
			request.ContentLength = postBytes.Length;
			request.ContentType = "application/json";

			using (Stream requestStream = request.GetRequestStream())
				requestStream.Write(postBytes, 0, postBytes.Length);

			String responseFromServer = null;
			// GetResponse throws WebException for HTTP error statuses as well as network failures.
			// The exception is logged without the request body and rethrown, and none of the
			// callers above catch it.
			try
			{
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					using (Stream dataStream = response.GetResponseStream()) 
					using (StreamReader reader = new StreamReader(dataStream))
				    	responseFromServer = reader.ReadToEnd ();
			}
			catch (WebException ex)
			{
				log.WarnFormat("FlexManager.post() : url: {0}; jsonRequest {1}; Exception message: {2}", url, "*Message content is hidden*", ex.Message);
				log.WarnFormat("Exception dump:\n{0}", ex);
				throw;
			}
			return responseFromServer;
		}
	}
}
