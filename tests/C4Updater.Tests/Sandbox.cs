/*
 * Gives each test its own temporary folder with home, temp and devices subfolders. Optionally it
 * runs the stubs/update-server script, whose first output line is its list URL. The built program
 * is started there through AppProcess, which collects output lines from its event threads and lets
 * a test await them in order. Devices are made by the stubs c4-device tool, with names prefixed by
 * a random id. Dispose kills the programs, stops the server, unplugs the devices and deletes the
 * folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace C4Updater.Tests
{
    /// <summary>
    /// A folder of a test's own (home, temp and simulated devices) with the update server stand-in
    /// on 127.0.0.1, where the program is started the way stubs/start does.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public static readonly string Bin = Path.Combine(Root, "stubs", "bin");

        /// <summary>
        /// The folder name is random per sandbox so tests never share files; everything else lives
        /// under it and is deleted with it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "c4-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Home => Path.Combine(Folder, "home");
        public string Temp => Path.Combine(Folder, "tmp");
        public string Devices => Path.Combine(Folder, "devices");
        public string Url { get; private set; }
        readonly List<string> serverLog = new List<string>();

        /// <summary>
        /// This id is prefixed to device names, so the ports and device folders of this sandbox
        /// cannot meet another sandbox's.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 6);
        readonly List<string> plugged = new List<string>();
        readonly List<AppProcess> apps = new List<AppProcess>();
        Process server;

        public Sandbox(bool withServer = true)
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(Devices);
            if (!withServer) return;
            // The server runs with TMPDIR set to the sandbox folder, which is where Publish later
            // looks for its served folder. The constructor blocks until the server prints its URL
            // as its first line.
            server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Root, "stubs", "update-server"), "0" }, Environment = { ["TMPDIR"] = Folder }, RedirectStandardOutput = true, RedirectStandardError = true });
            // The server logs requests on its error output. The lock guards the log between the
            // event thread and Served.
            server.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (serverLog) serverLog.Add(e.Data); };
            server.BeginErrorReadLine();
            Url = server.StandardOutput.ReadLine();
        }

        /// <summary>Whether the update server has answered a request for this path.</summary>
        public bool Served(string path)
        {
            lock (serverLog) return serverLog.Any(l => l.Contains("GET /" + path + " "));
        }

        /// <summary>Adds a firmware package of this version to the served update list.</summary>
        public void Publish(string version)
        {
            // Single throws unless exactly one served folder exists, so Publish needs the server
            // started by this sandbox.
            var served = Directory.GetDirectories(Folder, "c4-update-server-*").Single();
            var pkgid = string.Concat(version.Split('.').Select(p => int.Parse(p).ToString("x2")));
            File.Copy(Package(pkgid), Path.Combine(served, "fw" + pkgid + ".zip"));
            File.AppendAllText(Path.Combine(served, "latest-v2"), "fw " + version + " " + Url.Replace("latest-v2", "fw" + pkgid + ".zip") + "\n");
        }

        /// <summary>
        /// TrimEnd makes GetDirectoryName step up one level even when the path ends in a slash.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "C4Updater.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        /// <summary>Starts the built program with stubs/bin first on PATH, in this sandbox.</summary>
        public AppProcess Start(string url = null)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "C4Updater"));
            // Putting stubs/bin first on PATH makes the program find those tools before any system
            // tools of the same name.
            start.Environment["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["HOME"] = Home;
            start.Environment["TMPDIR"] = Temp;
            start.Environment["C4_DEVICES"] = Devices;
            start.Environment["C4UPDATER_URL"] = url ?? Url;
            // A fixed English locale without LC_ALL makes the program start in English, as the
            // expected texts assume.
            start.Environment["LANG"] = "en_US.UTF-8";
            start.Environment.Remove("LC_ALL");
            var app = new AppProcess(start);
            apps.Add(app);
            return app;
        }

        /// <summary>Points this process's device tool calls at this sandbox's devices.</summary>
        public void UseHere()
        {
            // This setting is process-wide and serves Updater code run inside the test. The
            // StartsWith check keeps repeated calls from prepending stubs/bin again.
            Environment.SetEnvironmentVariable("C4_DEVICES", Devices);
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Bin))
                Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public string Port(string name) => "/dev/tty." + id + name;

        public string Device(string name, string path) => Path.Combine(Devices, id + name, path);

        public string DeviceVersion(string name) => File.ReadAllText(Device(name, "version")).Trim();

        public void Plug(string name, string version, string product = null)
        {
            plugged.Add(name);
            DeviceTool("plug", name, version, product ?? "TorviRio C4 Device");
        }

        public void Unplug(string name) => DeviceTool("unplug", name);

        void DeviceTool(string verb, string name, params string[] rest)
        {
            var start = new ProcessStartInfo(Path.Combine(Bin, "c4-device")) { ArgumentList = { verb, id + name } };
            foreach (var arg in rest) start.ArgumentList.Add(arg);
            start.Environment["C4_DEVICES"] = Devices;
            using var tool = Process.Start(start);
            tool.WaitForExit();
            Assert.Equal(0, tool.ExitCode);
        }

        /// <summary>A zip of the example firmware package with this hex pkgid, less the files named.</summary>
        public string Package(string pkgid, params string[] without)
        {
            // The folder name includes the number of excluded files, so the same pkgid packaged
            // with and without exclusions does not collide. File.Copy does not overwrite, so each
            // pkgid and count can be packaged only once per sandbox.
            var dir = Path.Combine(Folder, "package-" + pkgid + without.Length, "update_bin");
            CopyTree(Path.Combine(Root, "stubs", "updates", "update_bin"), dir);
            File.WriteAllText(Path.Combine(dir, "pkgid.txt"), pkgid + "\n");
            foreach (var file in without) File.Delete(Path.Combine(dir, file));
            var zip = Path.GetDirectoryName(dir) + ".zip";
            // The zip is made without the base folder, so update_bin sits at the top of the
            // archive.
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(dir), zip);
            return zip;
        }

        /// <summary>A zip holding these entries and their contents.</summary>
        public string Zip(string name, params (string Entry, string Content)[] entries)
        {
            var zip = Path.Combine(Folder, name);
            using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
            foreach (var entry in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(entry.Entry).Open());
                writer.Write(entry.Content);
            }
            return zip;
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void StopServer()
        {
            server.Kill();
            server.WaitForExit();
        }

        public void Dispose()
        {
            // Programs go first, then the server, then the devices, so that no started process is
            // left running when the devices and folder are removed.
            foreach (var app in apps) app.Dispose();
            if (server != null && !server.HasExited) StopServer();
            foreach (var name in plugged) Unplug(name);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The running program: lines to its input, and its output lines awaited in order.</summary>
    sealed class AppProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        int next;

        public AppProcess(ProcessStartInfo start)
        {
            // Input carries the test's lines, and both outputs are read asynchronously into lines.
            start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => Add(e.Data);
            // Error lines beginning with ls: are dropped, and other error lines are tagged with
            // stderr:. A null Data at the stream's end compares unequal to false, so it is dropped
            // too.
            process.ErrorDataReceived += (s, e) => { if (e.Data?.StartsWith("ls: ") == false) Add("stderr: " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Add(string line)
        {
            if (line == null) return;
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>Waits for the next line that contains the text, after the last one awaited.</summary>
        public string Expect(string text)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            lock (lines)
            {
                while (true)
                {
                    // Searching from next means each line matches at most one Expect, and
                    // expectations must come in output order.
                    int i = lines.FindIndex(next, l => l.Contains(text));
                    if (i >= 0)
                    {
                        next = i + 1;
                        return lines[i];
                    }
                    // After the program has exited, one more 500 ms wait lets late lines arrive.
                    // If Monitor.Wait returns false, none arrived and the test fails, listing
                    // every line seen. Otherwise the loop gives up after 30 seconds.
                    if (DateTime.Now > deadline || (process.HasExited && !Monitor.Wait(lines, 500)))
                        throw new Xunit.Sdk.XunitException("no line with \"" + text + "\" in:\n" + string.Join("\n", lines));
                    // Waiting releases the lock, so Add can append new lines meanwhile.
                    Monitor.Wait(lines, 200);
                }
            }
        }

        public int Quit()
        {
            Send("Quit");
            return WaitForExit();
        }

        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(30000), "the program did not end");
            // The untimed WaitForExit also waits until the redirected output has been read to its
            // end, so Lines is complete afterwards.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
