/*
 * Tests Updater directly in the test process and reaches its non-public methods and fields by name
 * through reflection. Each test gets a fresh Updater for program version 1.2.0, its print output
 * is collected in printed, and Dispose calls cleanup afterwards. Tests that touch zips or devices
 * open a sandbox without the server, and some point the process's device tool calls at it.
 */
using System.Reflection;
using Xunit;

namespace C4Updater.Tests
{
    /// <summary>The rules of Updater that the jobs rest on: the update list, versions, unpacking and installing.</summary>
    public class UpdaterRuleTests : IDisposable
    {
        readonly Updater updater;
        readonly List<string> printed = new List<string>();

        public UpdaterRuleTests()
        {
            // The updater hands the device tool's output to the scheduler it is created on.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            updater = new Updater("app", "1.2.0");
            updater.print += text => { lock (printed) printed.Add(text.TrimEnd('\n')); };
        }

        public void Dispose() => updater.cleanup();

        /// <summary>
        /// Members are looked up by name. If one is renamed, GetMethod or GetField returns null and
        /// the call fails with a NullReferenceException.
        /// </summary>
        static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        static object Field(object target, string field) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

        [Fact]
        public async Task TheNewestFirmwareAndProgramOfTheListWin()
        {
            // A completed task supplies the list text, so no server is needed.
            updater.updateSearchTask = Task.FromResult(string.Join("\n",
                "1.2.0.0 http://h/two-fields.zip",
                "fw: 1.4.0.0 http://h/newest.zip",
                "1.3.0 http://h/three-parts.zip",
                "fw: 1.x.0.0 http://h/no-version.zip",
                "1.1.0.0:1.2.0.0 9.0.0.0 http://h/component.zip",
                "mac 1.5.0 http://h/newest.dmg",
                "mac 1.3.0 http://h/older.dmg"));

            Assert.True(await (Task<bool>)Call(updater, "updateCheckForUpdates", false));
            Assert.Equal(0x01040000UL, updater.newestUpdate.version);
            Assert.Equal("http://h/newest.zip", updater.newestUpdate.path);
            Assert.Equal(0x01050000UL, Field(updater, "newestGUIVersion"));
            Assert.Equal("http://h/newest.dmg", Field(updater, "newestGUIUrl"));
        }

        [Theory]
        [InlineData("1.2.3.4 (pkgid 0x01020304)", 0x01020304UL)]
        [InlineData("10.20.30", 0x0A141E00UL)]
        [InlineData("1.2", Updater.INVALID_VERSION)]
        [InlineData("99999999999999999999.0.0.0", Updater.INVALID_VERSION)]
        public void VersionsHaveFourOrThreeParts(string text, ulong version)
        {
            // 10.20.30 traces to 0A, 14 and 1E plus a zero fourth byte. Two parts, or a part too
            // large to parse, give INVALID_VERSION, and text after the version is ignored.
            Assert.Equal(version, Call(updater, "extractVersionFromString", text));
        }

        [Fact]
        public void AnUpdateIsUnpackedWithoutProgramsAndEscapingEntries()
        {
            using var box = new Sandbox(withServer: false);
            var escaped = "escaped-" + Guid.NewGuid().ToString("N") + ".txt";
            // Besides the pkgid file, the zip holds .exe and .BAT files, a __MACOSX copy and an
            // entry climbing out with ../. Only pkgid.txt may land in update_bin, and nothing may
            // land outside the update folder.
            var zip = box.Zip("update.zip", ("pkg/update_bin/pkgid.txt", "0102010a\n"), ("pkg/update_bin/tool.exe", "MZ"), ("pkg/update_bin/run.BAT", "@echo"),
                ("__MACOSX/pkg/update_bin/._pkgid.txt", "mac"), ("../" + escaped, "outside"));

            Assert.True(updater.extract(zip));
            Assert.Equal(0x0102010aUL, Field(updater, "extractedPkgid"));
            // updateBinPath points at the update_bin folder even when it sits one level down
            // inside pkg.
            Assert.Equal(Path.Combine(updater.updateFolderPath, "pkg", "update_bin"), updater.updateBinPath);
            Assert.Equal(new[] { "pkgid.txt" }, Directory.GetFiles(updater.updateBinPath).Select(Path.GetFileName));
            Assert.False(Directory.Exists(Path.Combine(updater.updateFolderPath, "__MACOSX")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), escaped)));
        }

        [Fact]
        public void AZipWithoutUpdateIsRefusedAndRemoved()
        {
            using var box = new Sandbox(withServer: false);

            Assert.False(updater.extract(box.Zip("other.zip", ("firmware/readme.txt", "no update"))));
            // The line printed right after the extracting message holds the folder extracted to,
            // and that folder must be gone after the refusal.
            var folder = printed[printed.FindIndex(l => l.StartsWith("Exrtracting")) + 1];
            Assert.False(Directory.Exists(folder));
            Assert.Null(updater.updateFolderPath);
            Assert.Null(updater.updateBinPath);
        }

        /// <summary>
        /// Each case pairs a device version and a package with commands that must appear in the
        /// device's diag log, and with one command that must not.
        /// </summary>
        [Theory]
        [InlineData("1.2.1.0", "01030000", "swupdate c4_swupdate.xml|push_dir_content configs/prompts/en en|send_diag_cmd nv_load_default", "set_oprt_mode")]
        [InlineData("1.2.1.5", "01020102", "swupdate c4_swupdate.xml|push_dir configs/prompts/en en|send_diag_cmd set_oprt_mode 4|nv_write nv_schema.xml configs/default/nv_items.xml", "nv_load_default")]
        [InlineData("1.2.1.8", "01030000", "swupdate_with_provision c4_swupdate.xml", "push_dir")]
        public async Task InstallingProvisionsByDeviceVersionAndPackage(string deviceVersion, string pkgid, string commands, string notRun)
        {
            using var box = new Sandbox(withServer: false);
            box.UseHere();
            box.Plug("c4a", deviceVersion);
            var device = new C4Device(box.Port("c4a")) { version = (ulong)Call(updater, "extractVersionFromString", deviceVersion) };
            // Empty handlers give the events subscribers, as no window is attached here.
            updater.deviceEvent += (e, d) => { };
            updater.ProgressIncValue += () => { };
            Assert.True(updater.extract(box.Package(pkgid)));

            Assert.True(await (Task<bool>)Call(updater, "updateDevice", device));
            var log = File.ReadAllLines(box.Device("c4a", "fs/log/diag.log"));
            foreach (var command in commands.Split('|')) Assert.Contains(command, log);
            Assert.DoesNotContain(log, l => l.Contains(notRun));
            // Of the private files, only these three nv entries remain, compared after sorting by
            // name, and fs/priv itself holds no files.
            Assert.Equal(new[] { "mesh_network_db", "mfg_date", "serial_no" }, Directory.GetFiles(box.Device("c4a", "fs/priv/nv")).Select(Path.GetFileName).Order());
            Assert.Empty(Directory.GetFiles(box.Device("c4a", "fs/priv")));
            // After installing, the device's version is the package's pkgid, so 01030000 gives
            // 0x01030000.
            Assert.Equal(Convert.ToUInt64(pkgid, 16), device.version);
        }
    }
}
