/*
 * Tests that HttpClientDownloadWithProgress saves a zip from a Sandbox server into a file, reports
 * progress ending at 100 and raises one successful completion. It also tests that a missing zip or
 * a stopped server makes StartDownload return false, with one failed completion.
 */
using System.IO.Compression;
using System.Net;
using Common;
using Xunit;

namespace C4Updater.Tests
{
    /// <summary>Downloading the firmware zip, with its progress and its failures.</summary>
    public class DownloadTests
    {
        [Fact]
        public async Task TheZipArrivesWithItsProgress()
        {
            using var box = new Sandbox();
            using var client = new HttpClient();
            // The sandbox's first page is fetched and split on whitespace, and its second token is
            // used as the zip's URL.
            var url = (await client.GetStringAsync(box.Url)).Split()[1];
            var file = Path.Combine(box.Folder, "firmware.zip");
            var progress = new List<int>();
            var completed = new List<(bool, HttpStatusCode, bool)>();

            using (var download = new HttpClientDownloadWithProgress(url, file))
            {
                download.DownloadProgressChanged += progress.Add;
                download.DownloadFileCompleted += (success, status, ok) => completed.Add((success, status, ok));
                Assert.True(await download.StartDownload());
            }

            // Only the last percentage is checked, so the download must end at 100, however many
            // values come before it.
            Assert.Equal(100, progress.Last());
            Assert.Equal((true, HttpStatusCode.OK, true), Assert.Single(completed));
            using var zip = ZipFile.OpenRead(file);
            Assert.Contains(zip.Entries, e => e.FullName.EndsWith("update_bin/pkgid.txt"));
        }

        [Theory]
        [InlineData("missing.zip", HttpStatusCode.NotFound)]
        [InlineData(null, (HttpStatusCode)0)]
        public async Task AMissingZipOrAnUnreachableServerFails(string path, HttpStatusCode status)
        {
            using var box = new Sandbox();
            if (path == null) box.StopServer();
            var completed = new List<(bool, HttpStatusCode, bool)>();

            // For "missing.zip", the page URL's "latest-v2" is replaced, so the server answers
            // 404. For null, the URL stays the same but the server is stopped, and the completion
            // reports status 0.
            using (var download = new HttpClientDownloadWithProgress(box.Url.Replace("latest-v2", path ?? "latest-v2"), Path.Combine(box.Folder, "firmware.zip")))
            {
                download.DownloadFileCompleted += (success, code, ok) => completed.Add((success, code, ok));
                Assert.False(await download.StartDownload());
            }

            Assert.Equal((false, status, false), Assert.Single(completed));
        }
    }
}
