/*
 * Keeps the state for finding and downloading firmware and software updates over HTTP. This state
 * is the newest advertised version and URL of each, the firmware last downloaded and where it was
 * stored, and a shared logger. Download progress and completion are reported through handlers that
 * print to the console by default.
 */
using System;
using System.Net.Http;
using System.Net;
using Utils;

namespace Common {
    internal class APIConnection {

        /// <summary>
        /// Slot for the single shared instance. The constructor is private, so only code inside
        /// this class can create one.
        /// </summary>
        private static APIConnection _instance = null;
        private HttpClient httpClient;

        private ulong newestFirmwareUpdateVersion;
        private string newestFirmwareUpdateURL;
        private ulong newestSoftwareUpdateVersion;
        private string newestSoftwareUpdateURL;

        private ulong downloadedFirmwareUpdateVersion;
        private string downloadedFirmwareUpdatePath;

        private Logger logger = new Logger("API Connection");

        public delegate void ProgressChangedHandler(string id, int percentage);
        /// <summary>
        /// The event starts with a console-printing handler, so raising it with no subscribers
        /// still calls a delegate rather than a null one.
        /// </summary>
        public event ProgressChangedHandler DownloadProgressChanged = delegate (string id, int percentage) {
            Console.WriteLine("Download progress for {0}: {1}%", id, percentage);
        };

        public delegate void FileCompleteHandler(string id, bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode);
        /// <summary>
        /// This is a private delegate field, not an event. Its default handler prints the status
        /// code and the IsSuccessStatusCode flag.
        /// </summary>
        FileCompleteHandler DownloadFileCompleted = delegate (string id, bool success, HttpStatusCode statusCode, bool IsSuccessStatusCode) {
            Console.WriteLine("Download progress for {0} completed. Status: {1} ({2})", id, statusCode, IsSuccessStatusCode);
        };

        private APIConnection()
        {
            
        }

        private void getSWMetadata(string response)
        {
        }

        private void getFWMetadata(string response)
        {
            
        }
    }
}
