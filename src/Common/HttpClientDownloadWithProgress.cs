using System.Net;

namespace Common
{
	using System;
	using System.Net.Http;

	/// <summary>
	/// Downloads one URL to one file path and raises progress and completion events; dispose it to
	/// release the HTTP client.
	/// </summary>
	public class HttpClientDownloadWithProgress : IDisposable
	{
		private readonly string _downloadUrl;
		private readonly string _destinationFilePath;
		private HttpClient _httpClient;

		/// <summary>
		/// Reports whether the download finished, with the HTTP status code and whether that code
		/// counted as success.
		/// </summary>
		public delegate void FileCompleteHandler(bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode);

		/// <summary>
		/// Receives the download progress as a whole-number percentage.
		/// </summary>
		public delegate void ProgressChangedHandler(int percentage);

		public event ProgressChangedHandler DownloadProgressChanged;

		public event FileCompleteHandler DownloadFileCompleted;

		/// <summary>Initializes a new instance of the <see cref="HttpClientDownloadWithProgress" /> class.
		/// </summary>
		public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
		{
		}

		public void Dispose()
		{
		}
	}
}
