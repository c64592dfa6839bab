/*
 * Hosts a web portal in a window: it signs the user in with a hidden form POST, then shows an
 * upload page whose file input opens a native file chooser, and on close it logs out.
 * OpenWindowUploadFiles resets the two static flags and posts the credentials. The nested
 * frame-load delegate then sorts each finished main-frame URL by substring and updates those
 * flags. SelectFileToUpload and CloseUploadService read firstError to choose between an alert and
 * navigation. Because the flags are static, every instance and the delegate share them, and
 * sign-in must run before an upload is requested.
 */
using AppKit;
using Foundation;
using System;
using System.IO;
using WebKit;
using ObjCRuntime;

namespace Valvafen.UploadFiles
{
    [Register ("UploadService")]
    public class UploadService : NSWindow, IWebUIDelegate, INativeObject, IDisposable
    {
        #region Constants
        private const string UPLOAD_URL = "https://portal.example/svdportal/upload/upload";
        private const string CHECK_URL = "svdportal";
        private const string AUTH_URL = "https://portal.example/svdportal/upload/login";
        private const string LOGOUT_URL = "https://portal.example/svdportal/upload/logout";
        private string URL;  
        /// <summary>
        /// True from the start of a sign-in until a load is sorted as the first one. While it is
        /// true, a failure is recorded but not shown.
        /// </summary>
        private static Boolean first;
        /// <summary>
        /// Set by an error page or an unrecognised page. It blocks upload and logout until a logout
        /// page or a new sign-in clears it.
        /// </summary>
        private static Boolean firstError;
        private const string TITLE_ERROR = "Upload Files Service";
        private const string ERROR_DESCRIPTION = "An error has occurred";
        #endregion
        // Called when created from unmanaged code
        public UploadService (IntPtr handle) : base (handle)
        {
        }
        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public UploadService (NSCoder coder) : base (coder)
        {
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();

            // The webView outlet is connected once the nib has loaded, so the delegates are
            // attached only after the base call.
            webView.UIDelegate = new WebUIDelegateImpl();
            webView.FrameLoadDelegate = new MainWindowWebFrameLoadDelegate ();

        }

        /// <summary>
        /// Navigate the specified URL.
        /// </summary>
        /// <param name="URL">URL.</param>
        public void Navigate(string URL){
            Uri serverAddress = new Uri(URL);
            // new Uri throws UriFormatException on relative or malformed text. GetComponents with
            // UriEscaped percent-escapes characters such as spaces, so NSUrl receives a
            // well-formed string.
            NSUrl url = new NSUrl(serverAddress.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped));
            NSUrlRequest urlRequest = new NSUrlRequest(url);
            webView.MainFrame.LoadRequest (urlRequest);               
        }

        /// <summary>
        /// Navigates to the specified URL with a POST request.
        /// </summary>
        /// <param name="URL">URL.</param>
        /// <param name="nsBody">Request body.</param>
        public void NavigateWithPost(string URL, NSString nsBody){
            Uri serverAddress = new Uri (URL);
            NSUrl url = new NSUrl(serverAddress.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped));
            NSMutableUrlRequest urlRequest = new NSMutableUrlRequest(url);
            urlRequest.HttpMethod = "POST";
            urlRequest.Body = nsBody.Encode(NSStringEncoding.UTF8, false);
            webView.MainFrame.LoadRequest (urlRequest);
        }

        public void OpenWindowUploadFiles(string user,string otp)
        {
            IsVisible = false;
            // Each value is percent-encoded, so "a&b" becomes "a%26b" and cannot split the form
            // fields. A null value is sent as empty.
            String body = "user="+Uri.EscapeDataString(user ?? "")+"&otp="+Uri.EscapeDataString(otp ?? "");
            NSString nsBody = (NSString)body;
            // Both flags are reset before the POST, so the login response's FinishedLoad is
            // treated as the first load.
            first = true;
            firstError = false;
            NavigateWithPost (AUTH_URL, nsBody);
        }

        public void SelectFileToUpload()
        {
            // A failed sign-in gives an alert here, not the upload page.
            if (firstError == true)
            {
                ShowMessage (TITLE_ERROR, ERROR_DESCRIPTION);
            }
            else {
                Navigate (UPLOAD_URL);
                // The window is shown right after the request starts, not when the page finishes
                // loading.
                IsVisible = true;
            }
                     
        }

        public void CloseUploadService() 
        {
            // After an error, nothing happens: no logout request is sent and the window keeps its
            // state.
            if (firstError == false)
            {
                Navigate (LOGOUT_URL);
                IsVisible = false;
            }
        }
        public static void ShowMessage(string title, string message){
            var alert = new NSAlert() {
                MessageText = title,
                InformativeText = message,
            };
            // Blocks until the user dismisses it. The method is static so the nested delegate can
            // call it.
            alert.RunModal();
        }

        [Outlet]
        private WebView webView { get; set; }

        private void ReleaseDesignerOutlets ()
        {
            if (webView != null) {
                webView.Dispose ();
                webView = null;
            }
        }

        class MainWindowWebFrameLoadDelegate : WebFrameLoadDelegate {
            public override void FinishedLoad (WebView sender, WebFrame forFrame) {
                // Only the page itself counts: a child frame's load changes no state.
                if (forFrame != sender.MainFrame)
                    return;
                // Check if there is an error when loading the page
                NSUrl dataUrl = forFrame.DataSource.Request.Url;
                // Matching is by substring anywhere in the absolute URL, and the error path is
                // tested first. For example, ".../svdportal/upload/upload?id=3" counts as success.
                String successURL = "svdportal/upload/upload";
                String errorUrl = "svdportal/upload/error";
                String logoutUrl = "svdportal/upload/logout";

                // Every page load outcome lands here, including the hidden sign-in POST. While first
                // is true, a failure only sets firstError so no alert appears before the user asks
                // to upload. Once first is false, failures alert at once.
                if (dataUrl.AbsoluteString.Contains (errorUrl))
                {
                    if (first == false) 
                    {
                        ShowMessage (TITLE_ERROR, ERROR_DESCRIPTION);
                        firstError = true;
                    }
                    else
                    {
                        firstError = true;
                        first = false;
                    }
                }
                else if(dataUrl.AbsoluteString.Contains (successURL))
                {
                    // After the first load, a success page changes nothing. On the first load,
                    // only first is cleared, so later failures alert at once.
                    if (first == false) 
                    {
                        return;
                    }
                    else
                    {
                        first = false;
                    }
                }
                else if(dataUrl.AbsoluteString.Contains (logoutUrl)) 
                {
                    // A completed logout clears both flags, the same way a new sign-in does.
                    first = true;
                    firstError = false;
                }
                else 
                {
                    // Any other URL counts as a failure. On the first load, first stays true here,
                    // unlike the error-page branch, so the next error or success page is still
                    // treated as the first load.
                    if (first == false) 
                    {
                        ShowMessage (TITLE_ERROR, ERROR_DESCRIPTION);
                        firstError = true;
                    }
                    else
                    {
                        firstError = true;
                    }
                }
            }
        }
        public class WebUIDelegateImpl : WebUIDelegate {

            /// <summary>
            /// Called when the page's file input is clicked. The panel allows one file and no
            /// folders, and it blocks until closed.
            /// </summary>
            public override void UIRunOpenPanelForFileButton (WebView sender, IWebOpenPanelResultListener resultListener) {
                var panel = NSOpenPanel.OpenPanel;                   
                panel.CanChooseFiles = true;                    
                panel.CanChooseDirectories = false;                     
                var result = panel.RunModal();
                // 1 is the OK response of the modal panel. Any other result cancels the page's
                // file request.
                if (result == 1)
                {                       
                    // Only the first selected URL is passed back to the page.
                    var url = panel.Urls[0];
                    if (url != null) {
                        var path = url.Path;                               
                        resultListener.ChooseFilename (path);
                    }
                }
                else
                {
                    resultListener.Cancel ();
                }
            }                               
        }            
    }
}
