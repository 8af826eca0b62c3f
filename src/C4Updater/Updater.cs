/*
 * Drives firmware updates for USB-attached devices: it fetches a text list of packages, keeps the
 * newest firmware and the newest build of this program, downloads and unpacks the chosen zip, and
 * runs the external c4_diag tool against each device. Device discovery, update runs and downloads
 * report back only through events (progress, printed text, screen refresh, device added or
 * removed), so a UI subscribes to them before using the class. Versions are packed into one
 * integer, one byte per dotted field, so list entries, devices and the package id compare as plain
 * integers. The flags updateInProgress and deviceEnlistInProgress keep device enlisting and
 * updating from overlapping. Every started tool is tracked in processList so cleanup can kill
 * whatever is still running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using Properties = C4updater.Properties;
using Common;

namespace C4Updater
{
    class Updater
    {

        /// <summary>
        /// These events are raised without null checks, so each needs a subscriber before a method
        /// that raises it runs; print gets the log writer attached by the constructor.
        /// </summary>
        public event Action<int> ProgressSetMax;
        public event Action<int> ProgressSetValue;
        public event Action ProgressIncValue;
        public event Action<string> print;
        public event Action updateItemsOnscreen;
        public event Action triggerUSBDeviceRecheck;
	    public enum DeviceEvent { DeviceAdded, DeviceRemoved, DeviceUpdateStart, DeviceUpdateEnd }
	    public event Action<DeviceEvent, C4Device> deviceEvent;

        /// <summary>
        /// Queues the action to the main thread's scheduler and blocks the calling thread until it
        /// has run there, so process output callbacks stall while the main thread is busy.
        /// </summary>
        void InvokeOnMainThread(Action action)
        {
            new Task(action).RunSynchronously(mainTaskScheduler);
        }

        /// <summary>
        /// Starts the list download on a pool thread and keeps it in updateSearchTask, so later
        /// checks reuse that result instead of fetching again; after parsing it refreshes the
        /// screen and may announce a newer build of this program.
        /// </summary>
        public async void beginSearchForUpdates()
        {
            updateSearchTask = Task.Run(updateSearch_sync);
            await updateCheckForUpdates();
            updateItemsOnscreen();

            // Example: own version 2.0.0 is 0x02000000; a listed 2.1.0 is announced and remembered
            // in GUIVersionUserIsNotifiedOf, and later checks finding 2.1.0 stay silent until
            // something above it appears.
            if (newestGUIVersion != INVALID_VERSION && newestGUIVersion > GUIVersion && (GUIVersionUserIsNotifiedOf == INVALID_VERSION || newestGUIVersion > GUIVersionUserIsNotifiedOf))
            {
                GUIVersionUserIsNotifiedOf = newestGUIVersion;
                FlexibleMessageBox.Show(Properties.messages.NewGUIAvailable, Properties.messages.AvailableSoftware, MessageBoxButtons.OK, MessageBoxIcon.Information, newestGUIUrl, false);
            }
        }

        private string exeExt;

        public static readonly string updateUrl = Environment.GetEnvironmentVariable("C4UPDATER_URL") ?? "http://updates.example/downloads/firmware/latest-v2";

        /// <summary>
        /// Sentinel for an unknown version; the version fields start at it and
        /// extractVersionFromString returns it when nothing parses.
        /// </summary>
        public const ulong INVALID_VERSION = 0xFFFFFFFF;
        /// <summary>
        /// Fixed steps per device update; update adds one per prompt file counted by
        /// updateGetNumPrompts to form progressSteps.
        /// </summary>
        public const int PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS = 31;
        private ulong extractedPkgid;

        /// <summary>
        /// Steps one device update is planned to take; set by update before the runs start and
        /// printed by finishDeviceUpdate.
        /// </summary>
        int progressSteps;

        /// <summary>
        /// The update_bin folder inside the unpacked package; null means no package is ready, which
        /// makes update download one first. It is also the working directory of every c4_diag run.
        /// </summary>
        public string updateBinPath;
        public string zipFile;
        public string updateFolderPath;
        public HttpClient hc = new HttpClient();
        /// <summary>
        /// Task yielding the raw package list text; replaced when a forced new search starts.
        /// </summary>
        public Task<string> updateSearchTask;
        /// <summary>
        /// Highest firmware entry from the last parse, or null when that list had none; name and
        /// path both hold the download address.
        /// </summary>
        public GitlabEntry newestUpdate;

        // App URL => New GUI update
        private ulong newestGUIVersion = INVALID_VERSION;
        private string newestGUIUrl;
        private ulong GUIVersionUserIsNotifiedOf = INVALID_VERSION;
        /// <summary>
        /// This program's own version, parsed from the constructor argument.
        /// </summary>
        private ulong GUIVersion = INVALID_VERSION;

        public Regex versionRegex = new Regex(@"^(?<v1>\d+)\.(?<v2>\d+)\.(?<v3>\d+)\.(?<v4>\d+)(.*)$");
        public Regex versionRegex3 = new Regex(@"^(?<v1>\d+)\.(?<v2>\d+)\.(?<v3>\d+)(.*)$");

        // update related
        public bool updateInProgress = false;
        public bool developmentMode = false;
        /// <summary>
        /// Set while updateUSBDeviceList checks new devices; together with updateInProgress it
        /// turns away overlapping enlist calls.
        /// </summary>
        bool deviceEnlistInProgress = false;
        /// <summary>
        /// Tool processes started and not yet seen exiting; guarded by a lock on the list because
        /// Exited handlers run on other threads.
        /// </summary>
        public List<Process> processList = new List<Process>();
        public List<C4Device> deviceList = new List<C4Device>();
        private StreamWriter log;
        public enum UpdateType { OnDeviceConnect, OnSearchForUpdate };

        /// <summary>
        /// Scheduler of the thread that built the Updater; InvokeOnMainThread runs process output
        /// handlers on it.
        /// </summary>
        TaskScheduler mainTaskScheduler;

        // exeExt names the device tool (c4_diag.<exeExt>); version is this program's own version.
        // Created on the main thread, whose scheduler receives the device tool's output.
        public Updater(string exeExt, string version)
        {
            this.exeExt = exeExt;
            GUIVersion = extractVersionFromString(version);
            // FromCurrentSynchronizationContext throws when the calling thread has no
            // synchronization context, so construction must happen on the UI thread.
            mainTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // Overwrites any earlier log in the temp folder; AutoFlush puts every printed line
            // into the file at once.
            log = File.CreateText(Path.Combine(Path.GetTempPath(), "C4Updater.log"));
            log.AutoFlush = true;
            // From here on print is never null, and everything printed also lands in the log.
            print += log.Write;
        }

        async Task<string> updateGetList()
        {
            if (updateUrl.Trim().StartsWith("file://"))
            {
                return File.ReadAllText(updateUrl.Replace("file://", ""));
            }

            var response = await hc.GetAsync(updateUrl);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Blocking wrapper run through Task.Run; waiting on Result wraps failures in
        /// AggregateException, so the inner exception is rethrown to give awaiting callers the
        /// original error type and message.
        /// </summary>
        string updateSearch_sync()
        {
            try
            {
                var r = updateGetList();
                return r.Result;
            } catch (AggregateException e)
            {
                // the caller's check reports why the list could not be read
                throw e.InnerException;
            }
        }

        // Checks for updates online, assigns newestUpdate object.
        //
        // Returns true if, and only if, the result of the check is a new
        // firmware version to be deployed and newestUpdate is not null.
        private async Task<bool> updateCheckForUpdates(bool initiateNewSearch = false)
        {
            var r = false;

            // Three ways to get the text: wait for a search still running, start a fresh fetch
            // when asked, or reuse a finished task's result, which throws again here if that
            // search failed and is reported by the catch.
            try
            {
                String result;
                if (! updateSearchTask.IsCompleted)
                {
                    result = await updateSearchTask;
                }
                else if (initiateNewSearch)
                {
                    // The new fetch replaces updateSearchTask, so later calls without the flag
                    // reuse this result.
                    result = await (updateSearchTask = updateGetList());
                }
                else
                {
                    result = updateSearchTask.Result;
                }

                // parse the result of the request
                if (result != null)
                {
                    // Reset before parsing, so an entry from an earlier list does not survive a
                    // list that no longer has one.
                    newestUpdate = null;

                    foreach (String line in result.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Split on whitespace: two tokens mean version then address; otherwise the
                        // first token is a tag and the version and address follow it.
                        var sa = line.Split();
                        var offset = sa.Length == 2 ? 0 : 1;

                        // This parser is more tolerant than the Android one and
                        // also accepts the old URL format which may have:
                        // 'fw:' prefix, and/or component (line 'from:to')
                        var v = extractVersionFromString(sa[offset]);
                        if (v != INVALID_VERSION)
                        {
                            if (offset == 0 || sa[0].StartsWith("fw"))
                            {
                                // Only a strictly higher version replaces the current entry, so
                                // among equal versions the first line wins.
                                if (newestUpdate == null || newestUpdate.version < v)
                                {
                                    if (newestUpdate == null)
                                    {
                                        newestUpdate = new GitlabEntry();
                                    }

                                    newestUpdate.version = v;
                                    newestUpdate.name = sa[offset + 1];
                                    newestUpdate.path = sa[offset + 1];
                                    // r turns true once any firmware line is accepted and stays
                                    // true even if later lines are lower.
                                    r = true;
                                }
                            } else if (sa.Length == 3 && sa[0].StartsWith("mac"))
                            {
                                // A mac-tagged line with exactly three tokens names a build of
                                // this program; the highest is kept for beginSearchForUpdates, and
                                // these fields are not reset between parses.
                                if (newestGUIVersion == INVALID_VERSION || newestGUIVersion < v)
                                {
                                    newestGUIVersion = v;
                                    newestGUIUrl = sa[offset+1];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, network or parse, is only printed; the method then returns whatever
                // r had reached.
                print("ERROR while checking for updates:\n" + e.Message + "\n");
            }

            return r;
        }

        /// <summary>
        /// Output callback shape: the process, the received line, and the userData given to
        /// RunProcessAsync, a C4Device for device runs.
        /// </summary>
        delegate void COMStdOutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData);

        // Quotes a value so it is passed to the process as a single argument
        static string quoteArg(string s)
        {
            // Wraps the value in double quotes and escapes inner double quotes with a backslash;
            // null is treated as empty and gives just a pair of quotes.
            return "\"" + (s ?? "").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Starts a tool without a window and returns a task completing with its exit code, or -1
        /// when it cannot be started or exit handling fails; callers see a tool's own -1 and these
        /// cases alike.
        /// </summary>
        private Task<int> RunProcessAsync(string fileName, string arg, string workingDir = null, object userData = null, COMStdOutHandler stdoutHandler = null)
        {
            var tcs = new TaskCompletionSource<int>();

            var process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arg,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            // needed for awstool.exe which is dotnet app even on MSW, for printouts to be captured
            process.StartInfo.EnvironmentVariables["LANG"] = "C";
            process.StartInfo.EnvironmentVariables["LC_ALL"] = "C";
            // Without a working directory the child inherits this process's current directory,
            // which is what happens for tool runs made while updateBinPath is null.
            if (workingDir != null)
            {
                process.StartInfo.WorkingDirectory = workingDir;
            }

            // Stdout and stderr lines go to the same handler, each marshalled to the main thread;
            // exceptions from a handler are swallowed so reading continues with the next line.
            if (stdoutHandler != null)
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    try
                    {
                        InvokeOnMainThread(() => stdoutHandler(sender, e, userData));
                    } catch (Exception) {
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    try
                    {
                        InvokeOnMainThread(() => stdoutHandler(sender, e, userData));
                    } catch (Exception)
                    {
                    }
                };
            }

            // Runs on a pool thread when the process ends; the parameterless WaitForExit waits
            // until redirected output is fully read, so every line has reached the handler before
            // the task completes.
            process.Exited += (sender, args) =>
            {
                try
                {
                Process p = (Process)sender;
                lock (processList) processList.Remove(p);
                p.WaitForExit();
                tcs.SetResult(p.ExitCode);
                p.Dispose();
                }
                catch (Exception)
                {
                    // TrySetResult, because SetResult may already have run when a later step such
                    // as Dispose failed; either way awaiting callers are never left hanging.
                    tcs.TrySetResult(-1);
                }
            };

            try
            {
                // listed before it starts, so a quick exit finds it to remove
                lock (processList) processList.Add(process);
                // If Start throws, the catch takes the process back out of the list and completes
                // the task with -1.
                process.Start();
                if (stdoutHandler != null)
                {
                    // Asynchronous line reading can only begin after Start and is set up only when
                    // a handler was given.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
            }
            catch (Exception e)
            {
                print("Error starting process " + fileName + ": " + e.Message + "\n");
                lock (processList) processList.Remove(process);
                tcs.SetResult(-1);
                process.Dispose();
            }
            return tcs.Task;
        }

        UInt64 extractVersionFromString(String s)
        {
            var v = INVALID_VERSION;
            var matches = versionRegex.Matches(s);

            if (matches.Count == 0)
            {
                matches = versionRegex3.Matches(s);

                if (matches.Count == 1)
                {
                    // A digit run too long for UInt64 makes Parse throw; that is ignored and the
                    // result stays INVALID_VERSION.
                    try {
                        v = UInt64.Parse(matches[0].Groups["v1"].Value) << 24
                            | UInt64.Parse(matches[0].Groups["v2"].Value) << 16
                            | UInt64.Parse(matches[0].Groups["v3"].Value) << 8;
                    } catch (Exception)
                    {
                        // ignore parse errors
                    }
                }
            } else if (matches.Count == 1)
            {
                try {
                    v = UInt64.Parse(matches[0].Groups["v1"].Value) << 24
                        | UInt64.Parse(matches[0].Groups["v2"].Value) << 16
                        | UInt64.Parse(matches[0].Groups["v3"].Value) << 8
                        | UInt64.Parse(matches[0].Groups["v4"].Value);
                } catch (Exception)
                {
                    // ignore parse errors
                }
            }

            return v;
        }

        /// <summary>
        /// Prints each non-empty line; a line containing pkgid is parsed whole by
        /// extractVersionFromString and becomes the device's version, INVALID_VERSION if it fits
        /// neither pattern.
        /// </summary>
        void USBDeviceVersionStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            var device = (C4Device) userData;

            if (!string.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
                if (stdout.Data.Contains("pkgid"))
                {
                    device.version = extractVersionFromString(stdout.Data);
                }
            }
        }

        // Executes the send_diag command on the provided device with the provided argument string
        private Task<int> send_diag_async(C4Device dev, string cmd, COMStdOutHandler stdoutHandler = null)
        {
            // Builds c4_diag.<exeExt> -p "name" -c send_diag_cmd <cmd> with cmd appended unquoted,
            // so callers pass ready argument text; output always goes to updateDebugStdoutHandler.
            return RunProcessAsync("c4_diag." + exeExt, "-p " + quoteArg(dev.name) + " -c send_diag_cmd " + cmd, updateBinPath, dev, updateDebugStdoutHandler);
        }

        // Executes the c4_diag command on the provided device with the provided argument string
        private Task<int> c4_diag_async(C4Device dev, string cmd, COMStdOutHandler stdoutHandler = null)
        {
            // Same tool, but the command follows -c directly instead of going through
            // send_diag_cmd, and the given handler, possibly null, receives the output.
            return RunProcessAsync("c4_diag." + exeExt, "-p " + quoteArg(dev.name) + " -c " + cmd, updateBinPath, dev, stdoutHandler);
        }

        // Checks a USB device, connect to it if it's an updatable device
        private async Task<C4Device> checkUSBDevice(C4Device dev)
        {
            try
            {
                // A device counts only if ping and the version query both exit with 0; the query
                // also fills dev.version through USBDeviceVersionStdoutHandler, and any other
                // result or exception yields null so the device is not enlisted.
                int r = await send_diag_async(dev, "ping");
                if (r == 0)
                {
                    print(dev.name + " connected, ping OK\n");
                    r = await c4_diag_async(dev, "version", USBDeviceVersionStdoutHandler);
                    if (r == 0)
                    {
                        print(dev.name + " got version\n");
                        return dev;
                    }
                    else
                    {
                        print("ERROR: " + dev.name + " version request failure: " + r.ToString() + "\n");
                    }
                } else
                {
                    print("ERROR: " + dev.name + " ping failure: " + r.ToString() + "\n");
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        // Find device by name, returns null if not found
        private C4Device updateFindDeviceByName(string name)
        {
            // Exact, case-sensitive name comparison; the first match is returned.
            return deviceList.Find(r => r.name.Equals(name));
        }

        // Go thru the current list of internal devices, delete ones which are missing
        // Go thru the list of new devices (passed as parameter), and add new ones
        public async void updateUSBDeviceList(List<string> currentUSBDeviceList)
        {
            var showSuccess = false;

            // remember how many we had before, if it was more than 0, we show message at the end that this is not so anymore
            var prevDeviceListCount = deviceList.Count;

            // don't let this to be started again when it is already running (may happen with USB event subscriptions)
            if (updateInProgress || deviceEnlistInProgress)
                return;

            // don't let another device enlist start (it's async now!)
            deviceEnlistInProgress = true;

            // create lists of removed and added devices
            List<C4Device> removedDevices;
            // An empty current list removes every known device; otherwise a known device stays
            // only if its name appears in the current list.
            if (currentUSBDeviceList.Count > 0)
            {
                removedDevices = (from p in deviceList
                    where !(from r in currentUSBDeviceList
                        let l = p.name.Equals(r)
                        select l).Any(l => l)
                    select p).ToList();
            }
            else
            {
                removedDevices = deviceList.ToList();
            }

            // remove missing devices
            foreach (var dev in removedDevices)
            {
                if (dev != null)
                {
                    // A device marked beingUpdated is kept even when absent from the list; a later
                    // call removes it once its update has finished, if it is still absent.
                    if (!dev.beingUpdated)
                    {
	                    // Subscribers hear of the removal while the device is still in deviceList;
	                    // its menu is dropped before it is removed.
	                    deviceEvent(DeviceEvent.DeviceRemoved, dev);

                        dev.menu = null;
                        deviceList.Remove(dev);
                        print(dev.name + " has been removed\n");
                    }

                }
            }
            // The screen is refreshed after removals, before the slower checks of new devices
            // begin.
            updateItemsOnscreen();

            // await all devices to be checked in parallel
            List<Task<C4Device>> tasks = new List<Task<C4Device>>();

            // go thru all currently visible USB devices
            foreach (var l in currentUSBDeviceList)
            {
                // is this a device not yet known?
                if (updateFindDeviceByName(l) == null)
                {
                    // add device by checking it
                    print(l + " found, checking device\n");
                    // Each unknown name is checked concurrently by running the ping and version
                    // tools; the device joins deviceList only after its check succeeds.
                    tasks.Add(this.checkUSBDevice(new C4Device(l)));
                }
            }

            // checkUSBDevice catches its own exceptions, so WhenAll completes normally and every
            // Result below is a device or null.
            await Task.WhenAll(tasks.ToArray());

            int added = 0;
            // Devices are added in the order their names appeared in the current list, not in the
            // order their checks finished.
            foreach (var r in tasks)
            {
                var newDev = r.Result;
                if (newDev != null)
                {
                    added++;

                    // NOTE: this has to come BEFORE adding it to deviceList!
	                deviceEvent(DeviceEvent.DeviceAdded, newDev);

                    deviceList.Add(newDev);
                }
            }

            // Cleared before performUpdate so a later USB event can enlist devices again.
            deviceEnlistInProgress = false;

            updateItemsOnscreen();

            if (showSuccess)
            {
                FlexibleMessageBox.Show(Properties.messages.SuccessfulUpdate, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Information);
                ProgressSetValue(0);
            }

            // perform updates on plug-in if there are any new devices and update is possible
            if (added > 0)
            {
                // Any new device starts the connect-time flow, which reuses the cached package
                // list rather than fetching it again.
                performUpdate(UpdateType.OnDeviceConnect);
            }

            // show some message if it was not empty before and now it's empty
            if (deviceList.Count == 0 && prevDeviceListCount != 0)
            {
                FlexibleMessageBox.Show(null);
            }
        }

        /// <summary>
        /// Decides whether any listed device is older than newestUpdate and asks the user to
        /// update; in development mode all devices are offered at once, otherwise only a single
        /// connected device can be updated and several devices just get a notice.
        /// </summary>
        public async void performUpdate(UpdateType type)
        {
            if (type == UpdateType.OnSearchForUpdate)
            { 
                // Executed when the user explicitly asks to check for updates.
                //
                // pathCleanup so we're sure the latest version is downloaded
                pathCleanup();
            }
            // A user search forces a fresh list fetch; a device connect reuses the last result.
            await updateCheckForUpdates(type != UpdateType.OnDeviceConnect);

            var re = false;
            if (newestUpdate != null)
            { 
                foreach (var dev in deviceList)
                {
                    // Plain integer comparison of packed versions, e.g. 0x01020304 is newer than
                    // 0x01020300; one older device is enough to offer an update.
                    if (newestUpdate.version > dev.version)
                    {
                        re = true;
                        break;
                    }
                }
            }

            string header = type == UpdateType.OnDeviceConnect ? Properties.messages.DeviceConnect : Properties.messages.SearchForUpdate;
            string prefix = type == UpdateType.OnDeviceConnect ? Properties.messages.DeviceFound + " " : "";

            if (developmentMode)
            {
                if (deviceList.Count > 0) {
                    if (re)
                    {
                        if (FlexibleMessageBox.Show(prefix + Properties.messages.NewUpdateAll, header, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // null selects every device not already being updated.
                            update(null);
                        }
                    } else
                    {
                        FlexibleMessageBox.Show(prefix + Properties.messages.NoUpdatesAvailable, header, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            else
            {
                // Always show a message if the device is not up-to-date
                if (deviceList.Count > 1)
                {
                    FlexibleMessageBox.Show(Properties.messages.MultipleDevices, header, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (deviceList.Count == 1) {
                    if (re)
                    {
                        // The count is checked again after the dialog, since the list may have
                        // changed by the time the user answers.
                        if (FlexibleMessageBox.Show(prefix + Properties.messages.NewUpdateSingle, header, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && deviceList.Count > 0)
                        {
                            if (deviceList.Count > 1)
                            {
                                FlexibleMessageBox.Show(Properties.messages.MultipleDevices, header, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            } else
                            {
                                update(deviceList[0].name);
                            }
                        }
                    } else
                    {
                        FlexibleMessageBox.Show(prefix + Properties.messages.NoUpdatesAvailable, header, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
        }

        void updateDebugStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            if (!String.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
            }
        }

        /// <summary>
        /// Output handler for flashing and prompt pushes; besides printing, it turns device
        /// progress lines into progress bar steps.
        /// </summary>
        void updateBatStdoutHandler(object sendingProcess, DataReceivedEventArgs stdout, object userData)
        {
            if (!String.IsNullOrEmpty(stdout.Data))
            {
                print(stdout.Data + "\n");
                if (stdout.Data.StartsWith("write complete"))
                {
                    // Each flashed firmware section reports "write complete"
                    updateProgressBar();
                }
            }
        }

        /// <summary>
        /// Steps taken so far; reset at each updateDevice start and shared by every device updating
        /// at once, so with several devices it counts all of them.
        /// </summary>
        int progress_counter = 0;
        void updateProgressBar()
        {

            ProgressIncValue();
            progress_counter++;

        }

        /// <summary>
        /// Counts .raw and .cau files directly inside each subfolder of configs/prompts; files
        /// deeper down or directly in prompts are not counted. Example: two folders with three .raw
        /// and one .cau each give 8, so progressSteps is 39.
        /// </summary>
        int updateGetNumPrompts()
        {
            string configspath = Path.Combine(updateBinPath, "configs");
            configspath = Path.Combine(configspath, "prompts");
            int count = 0;
            if (Directory.Exists(configspath))
            {
                foreach (var dir in Directory.GetDirectories(configspath))
                {
                    foreach (var raw in Directory.GetFiles(dir, "*.raw"))
                    {
                        count++;
                    }

                    foreach (var cau in Directory.GetFiles(dir, "*.cau"))
                    {
                        count++;
                    }
                }
            }
            return count;

        }

        /// <summary>
        /// Shared exit of updateDevice: clears beingUpdated so enlisting and update-all treat the
        /// device normally again, and logs the steps taken against the planned count.
        /// </summary>
        private bool finishDeviceUpdate(C4Device dev, bool ret)
        {
            dev.beingUpdated = false;
            print("progress counter: " + progress_counter.ToString() + "(/" + progressSteps.ToString() + ")\n");

            return ret;
        }

        /// <summary>
        /// Runs the whole tool sequence on one device and returns true only when flashing and the
        /// final version check succeed. A fully successful run advances the bar 21 times along
        /// either branch, and updateBatStdoutHandler adds a step per write complete line; each
        /// return goes through finishDeviceUpdate.
        /// </summary>
        private async Task<bool> updateDevice(C4Device dev)
        {
            bool ret = false;

            progress_counter = 0;
            deviceEvent(DeviceEvent.DeviceUpdateStart, dev);
            // Marked busy so updateUSBDeviceList keeps the device listed and update-all skips it.
            dev.beingUpdated = true;

            print("Running update on " + dev.name + "...\n");

            // Remove log files first!

            await send_diag_async(dev, "fs_rmdir /log");
            // Results of the log cleanup are not checked; the step is counted either way.
            updateProgressBar();

            // Copy files designated for "factory reset" from the private data area to NV so they won't be lost
            // when leaving programming mode
            int r = await send_diag_async(dev, "fs_read /priv/serial_no serial_no");
            if (r == 0)
                await send_diag_async(dev, "fs_write serial_no /priv/nv/serial_no");
            updateProgressBar();

            r = await send_diag_async(dev, "fs_read /priv/mfg_date mfg_date");
            if (r == 0)
                await send_diag_async(dev, "fs_write mfg_date /priv/nv/mfg_date");
            updateProgressBar();

            r = await send_diag_async(dev, "fs_read /priv/mesh_network_db mesh_network_db");
            if (r == 0)
                await send_diag_async(dev, "fs_write mesh_network_db /priv/nv/mesh_network_db");
            updateProgressBar();

            // Remove cfgs from the private data area
            var cfgs = new List<string>();
            cfgs.Add("serial_no");
            cfgs.Add("mfg_date");
            cfgs.Add("appmodecfg");
            cfgs.Add("bt_cfg");
            cfgs.Add("device_id");
            cfgs.Add("nvlogcfg");
            cfgs.Add("logcfg");
            cfgs.Add("radio_cfg");
            cfgs.Add("uitaskcfg");
            cfgs.Add("opuscfg");
            cfgs.Add("mesh_network_db");
            cfgs.Add("appcfg");
            // Each removal counts a step whether or not it succeeds, so this loop adds 12 steps.
            foreach (string tmp in cfgs)
            {
                await send_diag_async(dev, "fs_rmfile /priv/" + tmp);
                updateProgressBar();
            }

            // Determine if provisioning is needed
            bool doProvisioning = ((dev.version < 16908551) || (extractedPkgid < 16908800));

            // Provisioning applies when the device's current version or the package id is below
            // its threshold; it selects the swupdate command, otherwise swupdate_with_provision,
            // both reading c4_swupdate.xml from updateBinPath.
            var cmdstr = doProvisioning ? "swupdate" : "swupdate_with_provision";
            r = await c4_diag_async(dev, cmdstr + " c4_swupdate.xml", updateBatStdoutHandler);

            if (r != 0)
            {
                print("ERROR: Failed to execute software update on " + dev.name + ":" + r.ToString() + "\n");
            } else {
                updateProgressBar();
                if (doProvisioning)
                {
                    // Devices below this version threshold get push_dir_content instead of
                    // push_dir; each prompt folder is pushed under its own name relative to
                    // updateBinPath, and the first failure ends the update as failed.
                    var cmd = dev.version < 16908545 ? "push_dir_content" : "push_dir";
                    string promptsDir = Path.Combine(updateBinPath, "configs/prompts");
                    if (Directory.Exists(promptsDir))
                    {
                        foreach (var dir in Directory.GetDirectories(promptsDir))
                        {
                            var dirName = Path.GetFileName(dir);
                            r = await c4_diag_async(dev, cmd + " " + quoteArg("configs/prompts/" + dirName) + " " + quoteArg(dirName), updateBatStdoutHandler);
                            if (r != 0)
                            {
                                print("ERROR: Failed to push directory " + dirName + ":" + r.ToString() + "\n");
                                return finishDeviceUpdate(dev, ret);
                            }
                        }
                    }
                    updateProgressBar();

                    // Newer packages restore defaults with one command and add two steps, matching
                    // the two steps the older branch takes.
                    if (extractedPkgid > 16908547)
                    {
                        // Restore default provisioning
                        r = await send_diag_async(dev, "nv_load_default", updateDebugStdoutHandler);
                        if (r != 0)
                        {
                            print("ERROR: Failed to restore default nv on " + dev.name + ": " + r.ToString() + "\n");
                            return finishDeviceUpdate(dev, ret);
                        }

                        updateProgressBar();

                        // skip one step in the progress indicator
                        updateProgressBar();
                    } else
                    {
                        // Restore default provisioning
                        r = await send_diag_async(dev, "set_oprt_mode 4");
                        // A failure here is reported only as INFO and the nv write below still
                        // runs.
                        if (r != 0)
                        {
                            print("INFO: Failed to enter programming mode on " + dev.name + ": " + r.ToString() + " (does not work before 1.1.2)\n");
                        }

                        updateProgressBar();

                        // Writes defaults from configs/default/nv_items.xml using nv_schema.xml,
                        // both relative to updateBinPath.
                        r = await c4_diag_async(dev, "nv_write nv_schema.xml " + Path.Combine("configs", "default", "nv_items.xml"), updateDebugStdoutHandler);
                        if (r != 0)
                        {
                            print("ERROR: Failed to restore default nv on " + dev.name + ": " + r.ToString() + "\n");
                            return finishDeviceUpdate(dev, ret);
                        }

                        updateProgressBar();
                    }
                } else
                {

                    // Skip 3 steps to compensate for the skipped provisioning steps
                    updateProgressBar();
                    updateProgressBar();
                    updateProgressBar();
                }
                // Resets the device and waits for it to report its version, which
                // USBDeviceVersionStdoutHandler stores on the device so the screen shows it after
                // the run.
                r = await c4_diag_async(dev, "reset_wait_version", USBDeviceVersionStdoutHandler);
                if (r != 0)
                {
                    print("ERROR: " + dev.name + " reset_wait_version request failure: " + r.ToString() + "\n");
                } else
                {
                    updateProgressBar();
                    print(dev.name + " updated OK\n");
                    ret = true;
                }
            }

            return finishDeviceUpdate(dev, ret);
        }


        // run update, either on the currently displayed device, or all of the devices
        // the download status may be unknown, and therefore we download the update if needed aswell
        public async void update(string COM)
        {
            // updateDownload both fetches and unpacks, which is what sets updateBinPath for the
            // runs below.
            if (updateBinPath == null)
            {
                // attempt to download a newer firmware version
                if (!await updateDownload())
                {
                    FlexibleMessageBox.Show(Properties.messages.DownloadError, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    print("Unable to update device: download error\n");
                    return;
                }
            }

            // find single device when parameter was not null
            C4Device singleDevice = null;
            // A name that has vanished ends here, before updateInProgress is set, so nothing needs
            // undoing.
            if (COM != null)
            {
                singleDevice = updateFindDeviceByName(COM);
                if (singleDevice == null)
                {
                    // the device no longer present
                    print(COM + " not present any more\n");
                    return;
                }
            }

            // Blocks updateUSBDeviceList for the whole run, so USB events meanwhile do not add or
            // remove devices.
            updateInProgress = true;
            
            updateItemsOnscreen();

            List<Task<bool>> tasks = new List<Task<bool>>();

            ProgressSetValue(0);

            // there is a fixed number of steps plus the prompt pushes
            progressSteps = updateGetNumPrompts() + PROGRESSBAR_STEPS_DURING_UPDATE_WITHOUT_PROMPTS;

            // Either udpdate one device...
            if (singleDevice != null)
            { 
                ProgressSetMax(progressSteps);
                tasks.Add(updateDevice(singleDevice));
            } else
            {
                // OR update all devices
                var progressBarConfig = 0;
                // Each device not already busy gets its own run, and the bar maximum is
                // progressSteps times the number started, e.g. two devices with 8 prompt files
                // give 78.
                foreach (C4Device p in deviceList)
                {
                    if (!p.beingUpdated)
                    { 
                        tasks.Add(updateDevice(p));
                        progressBarConfig += progressSteps;
                    }
                }
                ProgressSetMax(progressBarConfig);
            }

            // await all in parallel
            await Task.WhenAll(tasks.ToArray());

            // show results
            int cnt = 0;
            int errors = 0;
            foreach (var r in tasks)
            {
                cnt++;
                if (!r.Result)
                {
                    errors++;
                }
            }
            print("Update end.\n");

            updateInProgress = false;

            // One device gets a success or failure box; several get a box only when some failed,
            // with the count; if none were started nothing is shown.
            if (cnt == 1)
            {
                if (tasks[0].Result)
                {
                    FlexibleMessageBox.Show(Properties.messages.SuccessfulUpdate, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ProgressSetValue(0);
                }
                else
                {
                    FlexibleMessageBox.Show(Properties.messages.FailedUpdate, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    ProgressSetValue(0);
                }
            }
            else if (errors != 0)
            {
                FlexibleMessageBox.Show(Properties.messages.FailedUpdate + " (" + errors.ToString() + " of " + cnt.ToString() + " failed)", Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ProgressSetValue(0);
            }

            updateItemsOnscreen();
            // Devices that appeared or vanished while enlisting was blocked are picked up by the
            // fresh check requested here.
            triggerUSBDeviceRecheck();
        }

        // unpack zip file to a temp folder
        // parameter is the zip file downloaded already
        public bool extract(string filename)
        {
            // Unpacks the package into a new temp folder, finds its single update_bin folder and
            // reads the package id; true only when pkgid.txt has a first line, while a bad zip, a
            // missing pkgid.txt or a non-hex id throws and leads to pathCleanup and false.
            var rt = false;

            print("Exrtracting " + filename + "\n");
            try
            {
                // GetTempFileName creates an empty file with a unique name; deleting it and
                // creating a directory of that name yields a fresh folder.
                var temp = Path.GetTempFileName();
			    File.Delete(temp);
			    Directory.CreateDirectory(temp);
                updateFolderPath = temp;
                using (FileStream zipToOpen = new FileStream(filename, FileMode.Open))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        { 
                            // Executables, scripts, documents, Mac metadata and folder entries,
                            // whose Name is empty, are not written.
                            if (! (entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                                            || entry.FullName.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)
                                            || entry.Name.Length == 0))
                            {
                                // The entry path is resolved and must lie under updateFolderPath,
                                // so names climbing out with .. are not written.
                                var targetFile = Path.GetFullPath(Path.Combine(updateFolderPath, entry.FullName));
                                if (targetFile.StartsWith(updateFolderPath, StringComparison.Ordinal)) {
                                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));

                                    using (FileStream fileStream = File.Create(targetFile))
                                    {
                                        using (Stream entryStream = entry.Open())
                                        {
                                            entryStream.CopyTo(fileStream);
                                        }
                                    }
                                }
                            }
                        }
                    }
                } // using

                print(updateFolderPath + "\n");
                // check if update_bin is there
                string[] paths = Directory.GetDirectories(updateFolderPath, "update_bin", SearchOption.AllDirectories);
                // Zero or several update_bin folders both count as an unknown layout.
                if (paths.Length != 1)
                {
                    print("ERROR: unknown update file structure\n");
                    pathCleanup();
                } else
                {
                    updateBinPath = paths[0];

                    // Read pkgid
                    using (StreamReader fp = new StreamReader(Path.Combine(updateBinPath, "pkgid.txt")))
                    {
                        String line = null;
                        if ((line = fp.ReadLine()) != null)
                        {
                            // Convert.ToUInt32 with base 16 throws on non-hex text, and the catch
                            // below then cleans up.
                            extractedPkgid = Convert.ToUInt32(line, 16);
                            rt = true;

                            print("Extraced pkgid: " + extractedPkgid.ToString() + "\n");
                        }
                    }
                }
            } catch(Exception e)
            {
                print("ERROR during processing update file (" + e.Message + ")\n");
                pathCleanup();
            }

            return rt;
        }

        /// <summary>
        /// Installs from a zip the user already has: after extraction and confirmation it updates
        /// all devices in development mode, or only the first listed device otherwise; with no
        /// devices nothing follows the dialog.
        /// </summary>
        public void updateLocal(String filename)
        {
            if (extract(filename))
            {
                if (FlexibleMessageBox.Show(Properties.messages.DoLocalUpdate, Properties.messages.LocalUpdate, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && deviceList.Count > 0)
                {
                    update(developmentMode ? null : deviceList[0].name);
                }
            }
            else
            {
                FlexibleMessageBox.Show(Properties.messages.InvalidUpdate, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // delete the update path and internal variables
        public void pathCleanup()
        {
            // Clearing updateBinPath too makes the next update download a package again.
            if (updateFolderPath != null)
            {
                Directory.Delete(updateFolderPath, true);
                updateFolderPath = null;
                    updateBinPath = null;
            }

            if (zipFile != null)
            {
                File.Delete(zipFile);
                zipFile = null;
            }
        }

        // this is an async method - waits for download
        public async Task<bool> updateDownload()
        {
            // Clears any earlier package, re-checks the list reusing the cached search, then
            // downloads newestUpdate.path into a new temp file kept in zipFile; the result is what
            // StartDownload reports, while extraction happens in client_DownloadCompleted.
            var rt = false;

            pathCleanup();

            // call once again as it may be not called already
            if (await updateCheckForUpdates())
            {
                if (newestUpdate != null)
                {
                    print("Downloading " + newestUpdate.name + "\n");
                    zipFile = Path.GetTempFileName();

                    // step 2: download from newestUpdate_path to the just created file
                    ProgressSetMax(100);
                    using (var client = new HttpClientDownloadWithProgress(newestUpdate.path, zipFile))
                    {
                        client.DownloadProgressChanged += client_DownloadProgressChanged;
                        client.DownloadFileCompleted += client_DownloadCompleted;
                        rt = await client.StartDownload();
                    }
                }
            }
            else
            {
                print("Updates are not available\n");
            }

            return rt;
        }

        void client_DownloadProgressChanged(Int32 progress)
        {
            ProgressSetValue(progress);
        }

        /// <summary>
        /// On success extracts the zip, which sets updateFolderPath, updateBinPath and
        /// extractedPkgid; on failure prints the HTTP status. The bar is reset in both cases.
        /// </summary>
        private void client_DownloadCompleted(bool success, System.Net.HttpStatusCode statusCode, bool IsSuccessStatusCode)
        {
            if (!success)
            {
                print("No update available: " + statusCode.ToString() + "\n");
            }
            else
            {
                print("Update downloaded, unpacking\n");
                if (!extract(zipFile))
                {
                    FlexibleMessageBox.Show(Properties.messages.InvalidUpdate, Properties.messages.UpdateResults, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            ProgressSetValue(0);
        }

        public String getDeviceVersion()
        {
            string m1 = "--";
            if (deviceList.Count > 1)
            {
                m1 = Properties.messages.Multiple;
            }
            else if (deviceList.Count == 1)
            {
                var v = deviceList[0];
                if (v.version != INVALID_VERSION)
                {
                    m1 = ((v.version >> 24) & 255).ToString() + "." + ((v.version >> 16) & 255).ToString() + "." + ((v.version >> 8) & 255).ToString() + "." + (v.version & 255).ToString();
                } else
                {
                    m1 = "N/A";
                }
            }

            return Properties.messages.DeviceSwVersion + ": " + m1;
        }

        public string getUpdateVersion()
        {
            // Same byte-by-byte formatting; -- while newestUpdate is null, before any parse or
            // after a list without firmware lines.
            string m2 = "--";
            if (newestUpdate != null)
            {
                m2 = ((newestUpdate.version >> 24) & 255).ToString() + "." + ((newestUpdate.version >> 16) & 255).ToString() + "." + ((newestUpdate.version >> 8) & 255).ToString() + "." + (newestUpdate.version & 255).ToString();
            }

            return Properties.messages.AvailableVersion + ": " + m2;
        }

        /// <summary>
        /// Shutdown: kills each tracked tool, deletes the package files and closes the log; delete
        /// errors are ignored so the log still gets closed.
        /// </summary>
        public void cleanup()
        {
			lock (processList) foreach (var process in processList.ToList())
            {
                // wait for the exit alone: the Exited handler and a wait without timeout also wait
                // for the output handlers, which need this (the main) thread
                process.EnableRaisingEvents = false;
                process.Kill();
                // The wait is capped at five seconds per process so shutdown cannot hang on one
                // tool.
                process.WaitForExit(5000);
            }

            try
            {
                pathCleanup();
            }
            catch (Exception e)
            {
            }

            log.Close();
        }
    }
}
