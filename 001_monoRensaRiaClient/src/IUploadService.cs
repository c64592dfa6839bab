namespace monoRensaRiaClient
{
	/// <summary>
	/// File upload capability that an external plug-in provides to the viewer's menu.
	/// </summary>
	public interface IUploadService
	{
		void SelectFileToUpload();
		void CloseUploadService();
	}
}
