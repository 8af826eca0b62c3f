/*
 * Downloads one URL into one file over HTTP, streaming the body in 8 KB chunks and raising a
 * progress event for each new whole percentage, then one completion event with the outcome and
 * status. StartDownload creates the HttpClient it uses and Dispose releases it. The URL and
 * destination path are fixed at construction.
 */
using System.Net;

namespace Common
{
	using System;
	using System.IO;
	using System.Net.Http;
	using System.Threading.Tasks;

	public class HttpClientDownloadWithProgress : IDisposable
	{
		private readonly string _downloadUrl;
		private readonly string _destinationFilePath;
		private HttpClient _httpClient;

		public delegate void FileCompleteHandler(bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode);

		public delegate void ProgressChangedHandler(int percentage);

		public event ProgressChangedHandler DownloadProgressChanged;

		public event FileCompleteHandler DownloadFileCompleted;

		/// <summary>Initializes a new instance of the <see cref="HttpClientDownloadWithProgress" /> class.
		/// </summary>
		public HttpClientDownloadWithProgress(string downloadUrl, string destinationFilePath)
		{
			_downloadUrl = downloadUrl;
			_destinationFilePath = destinationFilePath;
		}

		/// <summary>
		/// Streams the response into the file, reporting each new whole percentage while it reads.
		/// Completion is reported also for a failed status or an unreachable server; returns
		/// whether the file was downloaded.
		/// </summary>
		public async Task<bool> StartDownload()
		{
			_httpClient = new HttpClient();
			// The completion event reports a zero status and false flags when the request throws
			// before any response arrives.
			var statusCode = (HttpStatusCode)0;
			var isSuccessStatusCode = false;
			var success = false;

			try
			{
				// ResponseHeadersRead returns once the headers arrive, so the body is read as a
				// stream rather than buffered whole in memory.
				using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
				{
					statusCode = response.StatusCode;
					isSuccessStatusCode = response.IsSuccessStatusCode;
					if (isSuccessStatusCode)
					{
						long? totalBytes = response.Content.Headers.ContentLength;
						using (var contentStream = await response.Content.ReadAsStreamAsync())
						using (var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write))
						{
							var buffer = new byte[8192];
							long readBytes = 0;
							int lastPercentage = -1;
							int read;
							while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
							{
								await fileStream.WriteAsync(buffer, 0, read);
								readBytes += read;
								// Without a Content-Length, no progress is reported. With one, for
								// example, 4096 of 10000 bytes gives 409600 / 10000 = 40.
								if (totalBytes > 0)
								{
									int percentage = (int)(readBytes * 100 / totalBytes);
									if (percentage != lastPercentage)
									{
										lastPercentage = percentage;
										DownloadProgressChanged?.Invoke(percentage);
									}
								}
							}
						}
						success = true;
					}
				}
			}
			catch (Exception)
			{
				// Any exception, from the network or from writing the file, is reported as a
				// failure rather than thrown.
				success = false;
			}

			DownloadFileCompleted?.Invoke(success, statusCode, isSuccessStatusCode);
			return success;
		}

		public void Dispose()
		{
			_httpClient?.Dispose();
			_httpClient = null;
		}
	}
}
