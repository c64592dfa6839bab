// Plain stand-in for macOS WebKit (the WebView of old), not the real thing: only the members the
// upload plug-in calls. Pages are fetched with System.Net.Http and never drawn; of a page's HTML
// only its forms' <input> fields are read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AppKit;
using Foundation;

namespace WebKit
{
	public interface IWebUIDelegate { }

	public interface IWebOpenPanelResultListener
	{
		void ChooseFilename (string filename);
		void Cancel ();
	}

	public class WebUIDelegate : NSObject, IWebUIDelegate
	{
		public virtual void UIRunOpenPanelForFileButton (WebView sender, IWebOpenPanelResultListener resultListener) { }
	}

	public class WebFrameLoadDelegate : NSObject
	{
		public virtual void FinishedLoad (WebView sender, WebFrame forFrame) { }
	}

	public class WebDataSource : NSObject
	{
		internal WebDataSource (NSUrlRequest request, NSData data)
		{
			Request = request;
			Data = data;
		}

		/// <summary>The request that was answered: its Url is the one after any redirects.</summary>
		public NSUrlRequest Request { get; }

		/// <summary>The page as it came.</summary>
		public NSData Data { get; }
	}

	public class WebFrame : NSObject
	{
		internal WebFrame (WebView webView)
		{
			WebView = webView;
		}

		public WebView WebView { get; }

		public WebDataSource DataSource { get; internal set; }

		/// <summary>Loads the page before it returns, then tells the FrameLoadDelegate.</summary>
		public void LoadRequest (NSUrlRequest request)
		{
			var message = new HttpRequestMessage (new HttpMethod (request.HttpMethod), request.Url.AbsoluteString);
			if (request.Body != null) {
				message.Content = new ByteArrayContent (request.Body.ToArray ());
				message.Content.Headers.ContentType = new MediaTypeHeaderValue ("application/x-www-form-urlencoded");
			}
			WebView.Load (message);
		}
	}

	/// <summary>
	/// Keeps its cookies between loads and follows redirects. There is no one to click: when its
	/// window is shown (IsVisible set true) and the page has a form with a file field, the field's
	/// button counts as clicked, and the file the UI delegate chooses is sent as that form says.
	/// </summary>
	public class WebView : NSObject
	{
		static readonly Regex FormRx = new Regex (@"<form\b([^>]*)>(.*?)</form>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
		static readonly Regex InputRx = new Regex (@"<input\b([^>]*)>", RegexOptions.IgnoreCase);
		static readonly Regex AttributeRx = new Regex (@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");
		HttpClient client;

		public WebView ()
		{
			MainFrame = new WebFrame (this);
		}

		public WebUIDelegate UIDelegate { get; set; }
		public WebFrameLoadDelegate FrameLoadDelegate { get; set; }
		public WebFrame MainFrame { get; }
		public NSWindow Window { get; internal set; }

		internal void Load (HttpRequestMessage request)
		{
			// Following a redirect changes the request itself, so what was asked is kept first.
			string asked = request.Method + " " + request.RequestUri.AbsoluteUri;
			string url = request.RequestUri.AbsoluteUri;
			byte[] page = new byte[0];
			try {
				client ??= new HttpClient (new HttpClientHandler { CookieContainer = new CookieContainer () });
				using (HttpResponseMessage response = client.Send (request))
				using (var body = new MemoryStream ()) {
					url = response.RequestMessage.RequestUri.AbsoluteUri;
					response.Content.ReadAsStream ().CopyTo (body);
					page = body.ToArray ();
					Log ("WebView: " + asked + " -> " + (int)response.StatusCode + " " + url);
				}
			} catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException) {
				// The page that failed counts as the one loaded.
				Log ("WebView: " + asked + " failed: " + e.Message);
			}
			MainFrame.DataSource = new WebDataSource (new NSUrlRequest (new NSUrl (url)), NSData.FromArray (page));
			FrameLoadDelegate?.FinishedLoad (this, MainFrame);
		}

		internal void ClickFileButton ()
		{
			if (UIDelegate == null || MainFrame.DataSource == null)
				return;
			foreach (Match form in FormRx.Matches (MainFrame.DataSource.Data.ToString ()))
				foreach (Match input in InputRx.Matches (form.Groups[2].Value))
					if (string.Equals (Attributes (input).GetValueOrDefault ("type"), "file", StringComparison.OrdinalIgnoreCase)) {
						UIDelegate.UIRunOpenPanelForFileButton (this, new OpenPanelResultListener (this, form));
						return;
					}
		}

		static Dictionary<string, string> Attributes (Match tag)
		{
			var attributes = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
			foreach (Match a in AttributeRx.Matches (tag.Groups[1].Value))
				attributes[a.Groups[1].Value] = WebUtility.HtmlDecode (a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value);
			return attributes;
		}

		static HttpContent FormPart (HttpContent part, string name, string fileName = null)
		{
			part.Headers.ContentDisposition = new ContentDispositionHeaderValue ("form-data") {
				Name = "\"" + name + "\"",
				FileName = fileName == null ? null : "\"" + fileName + "\"",
			};
			return part;
		}

		/// <summary>Sends the form with the file in its (first) file field, as a browser submits it.</summary>
		void Submit (Match form, string path)
		{
			var formAttributes = Attributes (form);
			var action = new Uri (new Uri (MainFrame.DataSource.Request.Url.AbsoluteString), formAttributes.GetValueOrDefault ("action", ""));
			var fields = new List<KeyValuePair<string, string>> ();
			string fileField = null;
			bool submitSent = false;
			foreach (Match input in InputRx.Matches (form.Groups[2].Value)) {
				var a = Attributes (input);
				string type = a.GetValueOrDefault ("type", "text").ToLowerInvariant ();
				bool unchecked_ = (type == "checkbox" || type == "radio") && !a.ContainsKey ("checked");
				if (!a.TryGetValue ("name", out string name) || unchecked_ || type == "button" || type == "reset" || type == "image")
					continue;
				if (type == "file")
					fileField ??= name;
				else if (type != "submit" || !submitSent) {
					// Only the first submit button counts as the one pressed.
					fields.Add (new KeyValuePair<string, string> (name, a.GetValueOrDefault ("value", type == "checkbox" || type == "radio" ? "on" : "")));
					submitSent |= type == "submit";
				}
			}
			string method = formAttributes.GetValueOrDefault ("method", "get").ToLowerInvariant ();
			string enctype = formAttributes.GetValueOrDefault ("enctype", "").ToLowerInvariant ();
			HttpRequestMessage request;
			if (method == "post" && enctype == "multipart/form-data") {
				byte[] file;
				try {
					file = File.ReadAllBytes (path);
				} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
					Log ("WebView: cannot read " + path + ": " + e.Message);
					return;
				}
				string boundary = "----WebKitFormBoundary" + Guid.NewGuid ().ToString ("N");
				var content = new MultipartFormDataContent (boundary);
				foreach (var field in fields) {
					var part = new StringContent (field.Value);
					part.Headers.ContentType = null;
					content.Add (FormPart (part, field.Key));
				}
				HttpContent filePart = FormPart (new ByteArrayContent (file), fileField, Path.GetFileName (path));
				filePart.Headers.ContentType = new MediaTypeHeaderValue ("application/octet-stream");
				content.Add (filePart);
				content.Headers.Remove ("Content-Type");
				content.Headers.TryAddWithoutValidation ("Content-Type", "multipart/form-data; boundary=" + boundary);
				request = new HttpRequestMessage (HttpMethod.Post, action) { Content = content };
			} else {
				// Without multipart/form-data a browser sends only the file's name.
				fields.Add (new KeyValuePair<string, string> (fileField, Path.GetFileName (path)));
				var encoded = new FormUrlEncodedContent (fields);
				request = method == "post"
					? new HttpRequestMessage (HttpMethod.Post, action) { Content = encoded }
					: new HttpRequestMessage (HttpMethod.Get, new UriBuilder (action) { Query = encoded.ReadAsStringAsync ().Result }.Uri);
			}
			Load (request);
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing)
				client?.Dispose ();
			base.Dispose (disposing);
		}

		class OpenPanelResultListener : NSObject, IWebOpenPanelResultListener
		{
			readonly WebView webView;
			readonly Match form;

			public OpenPanelResultListener (WebView webView, Match form)
			{
				this.webView = webView;
				this.form = form;
			}

			public void ChooseFilename (string filename)
			{
				webView.Submit (form, filename);
			}

			/// <summary>No file: the form is not sent.</summary>
			public void Cancel ()
			{
				Log ("WebView: file choice cancelled, nothing sent");
			}
		}
	}
}
