using System.Reflection;


namespace monoRensaRiaClient{

	/// <summary>
	/// Pluggable file upload.
	/// Holds an optionally loaded external
	/// file upload capability.
	/// </summary>
	class PluggableFileUpload
	{
		//
		// Plugin external module for generic file upload
		//
		public static IUploadService uploadService;
		/// <summary>
		/// Process-wide static state with no locking.
		/// </summary>
		public static Assembly assembly;
		public static bool useFileUploadService = true;
		public static bool isUploadFileServiceConnected = false;
	}
}
