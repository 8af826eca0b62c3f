/*
 * Drives the built program end to end, each test in its own Sandbox. A test plugs or unplugs
 * simulated devices and sends button titles, menu items or file paths as input lines. It then
 * awaits the program's output lines with Expect. Expected texts are built from the messages
 * resources, so they follow the resource strings. Expect only searches after the last line it
 * matched, so within a test the order of Expect calls is the order the program must print them.
 */
using System.Diagnostics;
using System.Globalization;
using C4updater.Properties;
using Xunit;

namespace C4Updater.Tests
{
    /// <summary>One test per job of the program, run the way a user runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reads the resource in the German culture, for checks made after the language is
        /// switched. For a key missing in German, the ResourceManager falls back to the neutral
        /// resources.
        /// </summary>
        static string German(string key) => messages.ResourceManager.GetString(key, new CultureInfo("de"));

        static string Connected(string device, string available) =>
            "[image] C4Connected \"" + messages.DeviceSwVersion + ": " + device + "\\n" + messages.AvailableVersion + ": " + available + "\"";

        [Fact]
        public void StartShowsTheWindowAndASecondStartQuits()
        {
            using var box = new Sandbox();
            var app = box.Start();
            app.Expect("[English] state On");
            app.Expect("[scrollView] hidden");
            app.Expect("[window] title " + messages.MainTitle);
            app.Expect("[image] C4PleaseConnect");
            // The server logs each request on its error output. Waiting up to five seconds for GET
            // /latest-v2 shows that the program fetched the update list at start without being
            // asked.
            Assert.True(SpinWait.SpinUntil(() => box.Served("latest-v2"), 5000));

            // A second start while the first runs must only show the AlreadyRunning alert, and it
            // ends with code 0 once the alert is acknowledged.
            var second = box.Start();
            second.Expect("[alert] Informational: FYI | " + messages.AlreadyRunning + " | OK");
            second.Send("OK");
            Assert.Equal(0, second.WaitForExit());
            Assert.Equal(0, app.Quit());
        }

        [Fact]
        public void DevicesOfTheProductAreFoundAndLeave()
        {
            using var box = new Sandbox();
            var app = box.Start();
            app.Expect("[image] C4PleaseConnect");

            box.Plug("c4a", "1.3.0.0");
            app.Expect(box.Port("c4a") + " got version");
            app.Expect(Connected("1.3.0.0", "1.3.0.0"));
            app.Expect(messages.NoUpdatesAvailable);
            app.Send("OK");

            // Two more devices are plugged, and only the first has a different product name. The
            // later check that its port never appears shows that only devices of the product
            // count.
            box.Plug("usb", "1.3.0.0", "USB Serial");
            box.Plug("c4b", "1.3.0.0", "TORVIRIO PLUS");
            // Splitting at the literal \\n keeps only the device half. With two devices that half
            // shows Multiple instead of a version.
            app.Expect(Connected(messages.Multiple, "1.3.0.0").Split("\\n")[0]);
            app.Expect(messages.MultipleDevices);
            app.Send("OK");
            Assert.DoesNotContain(app.Lines, l => l.Contains(box.Port("usb")));

            box.Unplug("c4a");
            app.Expect(box.Port("c4a") + " has been removed");
            app.Expect(Connected("1.3.0.0", "1.3.0.0"));
            app.Send("Search for updates");
            app.Expect(messages.SearchForUpdate + " | " + messages.NoUpdatesAvailable);
            app.Send("OK");

            box.Unplug("c4b");
            app.Expect(box.Port("c4b") + " has been removed");
            app.Expect("[image] C4PleaseConnect");
        }

        [Fact]
        public void AnOlderDeviceIsUpdatedWhenItConnects()
        {
            using var box = new Sandbox();
            var app = box.Start();
            box.Plug("c4a", "1.2.1.0");
            app.Expect(Connected("1.2.1.0", "1.3.0.0"));
            app.Expect(messages.DeviceFound + " " + messages.NewUpdateSingle);
            app.Send("Yes");

            app.Expect("[progressBar] value 100");
            app.Expect("[progressBar] max 35");
            app.Expect("[progressBar] value 35");
            app.Expect(messages.SuccessfulUpdate);
            app.Send("OK");
            app.Expect(Connected("1.3.0.0", "1.3.0.0"));
            Assert.Equal("1.3.0.0", box.DeviceVersion("c4a"));
        }

        [Fact]
        public void SearchForUpdatesNeedsOneIdleDevice()
        {
            using var box = new Sandbox();
            var app = box.Start();
            app.Expect("[image] C4PleaseConnect");
            app.Send("Search for updates");
            // Sending a disabled item's title makes the program report it as disabled instead of
            // running it.
            app.Expect("[Search for updates] disabled");

            box.Plug("c4a", "1.3.0.0");
            app.Expect(messages.NoUpdatesAvailable);
            app.Send("OK");
            box.Publish("1.4.0.0");
            app.Send("Search for updates");
            app.Expect(messages.SearchForUpdate + " | " + messages.NewUpdateSingle);
            app.Send("Yes");
            app.Expect("Running update on");
            app.Send("Search for updates");
            app.Expect("[Search for updates] disabled");
            app.Expect(messages.SuccessfulUpdate);
            app.Send("OK");
            app.Expect(Connected("1.4.0.0", "1.4.0.0"));
            Assert.Equal("1.4.0.0", box.DeviceVersion("c4a"));

            // A second device disables the search again, because searching needs exactly one idle
            // device.
            box.Plug("c4b", "1.3.0.0");
            app.Expect(messages.MultipleDevices);
            app.Send("OK");
            app.Send("Search for updates");
            app.Expect("[Search for updates] disabled");
        }

        [Fact]
        public void ALocalZipIsInstalledAndAZipWithoutUpdateIsRefused()
        {
            using var box = new Sandbox();
            var app = box.Start();
            app.Expect("[image] C4PleaseConnect");
            app.Send("Open…");
            app.Expect("[Open…] disabled");

            box.Plug("c4a", "1.3.0.0");
            app.Expect(messages.NoUpdatesAvailable);
            app.Send("OK");
            // The pkgid 01030100 holds one byte per version part, which is why the device ends at
            // 1.3.1.0.
            var zip = box.Package("01030100");
            // This is a real zip under a .txt name. The panel refuses it just as it refuses a
            // folder, so the name decides what can be chosen, not the content.
            var notZip = box.Zip("update.txt", ("update_bin/pkgid.txt", "01030100"));
            app.Send("Open");
            app.Expect("[openPanel] choose a path");
            app.Send(box.Folder);
            app.Expect("[openPanel] cannot choose " + box.Folder);
            app.Send(notZip);
            app.Expect("[openPanel] cannot choose " + notZip);
            app.Send(zip);
            app.Expect(messages.LocalUpdate + " | " + messages.DoLocalUpdate);
            app.Send("Yes");
            app.Expect(messages.SuccessfulUpdate);
            app.Send("OK");
            Assert.Equal("1.3.1.0", box.DeviceVersion("c4a"));

            app.Send("Open");
            // This zip has no update_bin folder, so it passes the panel but is refused as an
            // invalid update.
            app.Send(box.Zip("other.zip", ("firmware/readme.txt", "no update")));
            app.Expect(messages.InvalidUpdate);
        }

        [Fact]
        public void ANewerProgramIsAnnouncedWithItsUrl()
        {
            using var box = new Sandbox();
            var app = box.Start();
            var url = box.Url.Replace("latest-v2", "C4Updater-1.2.1.dmg");
            app.Expect("[alert] Informational: " + messages.AvailableSoftware + " | " + messages.NewGUIAvailable + "\\n" + url + " | OK");

            var list = Path.Combine(box.Folder, "list");
            // This is a local list reached by a file URL, and its program entry is 1.2.0. The
            // restarted program must not announce it.
            File.WriteAllText(list, "1.3.0.0 http://127.0.0.1:9/fw.zip\nmac 1.2.0 http://127.0.0.1:9/same.dmg\n");
            app.Quit();
            var current = box.Start("file://" + list);
            current.Expect("[image] C4PleaseConnect");
            current.Quit();
            Assert.DoesNotContain(current.Lines, l => l.Contains(messages.AvailableSoftware));
        }

        [Fact]
        public void TheLanguageSwitchesAndHoldsAtTheNextStart()
        {
            using var box = new Sandbox();
            var app = box.Start();
            app.Expect("[window] title " + messages.MainTitle);
            app.Send("Deutsch");
            app.Expect("[English] state Off");
            app.Expect("[Deutsch] state On");
            app.Expect("[window] title " + German("MainTitle"));
            app.Expect(German("PleaseRestart"));
            app.Send("Ok");
            Assert.Equal(0, app.Quit());

            // The next start uses the same sandbox home folder and opens in German without being
            // told again.
            var next = box.Start();
            next.Expect("[Deutsch] state On");
            next.Expect("[window] title " + German("MainTitle"));
            box.Plug("c4a", "1.3.0.0");
            next.Expect("\"" + German("DeviceSwVersion") + ": 1.3.0.0");
        }

        [Fact]
        public void DevelopmentModeShowsTheConsoleAndUpdatesAllDevices()
        {
            using var box = new Sandbox();
            var app = box.Start();
            // Development mode shows the console and grows the window from 480x240 to 480x400.
            // Switching it off at the end restores both.
            app.Expect("[window] size 480x240");
            app.Send("Development mode");
            app.Expect("[Development mode] state On");
            app.Expect("[scrollView] shown");
            app.Expect("[window] size 480x400");

            box.Plug("c4a", "1.2.1.0");
            app.Expect(messages.DeviceFound + " " + messages.NewUpdateAll);
            box.Plug("c4b", "1.2.1.0");
            app.Expect(messages.Multiple);
            app.Expect(messages.DeviceFound + " " + messages.NewUpdateAll);
            app.Send("Yes");
            app.Expect("[progressBar] max 70");
            app.Expect("Update end.");
            Assert.Equal("1.3.0.0", box.DeviceVersion("c4a"));
            Assert.Equal("1.3.0.0", box.DeviceVersion("c4b"));
            app.Send("No");

            app.Send("Development mode");
            app.Expect("[scrollView] hidden");
            app.Expect("[window] size 480x240");
        }

        [Fact]
        public void ADownloadOrInstallFailureIsReported()
        {
            using var box = new Sandbox();
            var app = box.Start();
            box.Plug("c4a", "1.2.1.0");
            app.Expect(messages.NewUpdateSingle);
            box.StopServer();
            app.Send("Yes");
            app.Expect("[alert] Critical: " + messages.UpdateResults + " | " + messages.DownloadError);
            app.Send("OK");

            app.Send("Open");
            // A package lacking c4_swupdate.xml unpacks but fails to install, and the device keeps
            // 1.2.1.0.
            app.Send(box.Package("01030000", "c4_swupdate.xml"));
            app.Expect(messages.DoLocalUpdate);
            app.Send("Yes");
            app.Expect("[alert] Critical: " + messages.UpdateResults + " | " + messages.FailedUpdate);
            Assert.Equal("1.2.1.0", box.DeviceVersion("c4a"));
            app.Send("OK");
            Assert.Equal(0, app.Quit());

            box.Start().Expect("ERROR while checking for updates:\\nConnection refused");
        }

        [Fact]
        public void QuitDuringAnUpdateStopsTheToolAndDeletesTheUpdate()
        {
            using var box = new Sandbox();
            var app = box.Start();
            box.Plug("c4a", "1.2.1.0");
            app.Expect(messages.NewUpdateSingle);
            app.Send("Yes");
            app.Expect("Running update on");
            // During the update, two tmp-prefixed entries exist in the sandbox temp folder. After
            // Quit, none may remain.
            Assert.Equal(2, Directory.GetFileSystemEntries(box.Temp, "tmp*").Length);

            var watch = Stopwatch.StartNew();
            Assert.Equal(0, app.Quit());
            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 5);
            Assert.Empty(Directory.GetFileSystemEntries(box.Temp, "tmp*"));
            // No process listed under /proc may still have the device's port on its command line,
            // so the tool working on that device was ended too.
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), dir => CommandLine(dir).Contains(box.Port("c4a")));
        }

        static string CommandLine(string proc)
        {
            // A /proc entry may vanish between listing and reading, or may have no cmdline at all.
            // Both cases throw an IOException and count as an empty command line.
            try { return File.ReadAllText(proc + "/cmdline"); } catch (IOException) { return ""; }
        }
    }
}
