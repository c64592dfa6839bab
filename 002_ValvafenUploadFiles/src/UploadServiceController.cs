/*
 * A window controller loads the "UploadService" nib and forwards the IUploadService calls to its
 * typed window. The credential constructor signs in as soon as it is built, while the window stays
 * hidden.
 */
using System;
using AppKit;
using Foundation;
using monoRensaRiaClient;

namespace Valvafen.UploadFiles
{
    [Register ("UploadServiceController")]
    public class UploadServiceController : NSWindowController, IUploadService
    {
        #region Constructors

        // Called when created from unmanaged code
        public UploadServiceController (IntPtr handle) : base (handle)
        {
        }
        
        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public UploadServiceController (NSCoder coder) : base (coder)
        {
        }

        // Call to load from the XIB/NIB file
        public UploadServiceController () : base ("UploadService")
        {
        }

        public UploadServiceController(String user, String otp) : base("UploadService")
        {
            // Reading Window loads the nib. The window is brought forward and then hidden at once,
            // before the sign-in POST starts.
            Window.MakeKeyAndOrderFront (this);
            Window.IsVisible = false;
            Window.OpenWindowUploadFiles (user, otp);
        }

        #endregion

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }

        // Shared strongly typed window accessor
        public new UploadService Window {
            get {
                // This throws InvalidCastException if the nib's window is not an UploadService.
                return (UploadService)base.Window;
            }
        }

        public void SelectFileToUpload()
        {     
            Window.SelectFileToUpload ();
        }

        public void CloseUploadService()
        {     
            Window.CloseUploadService();
        }
    }
}
