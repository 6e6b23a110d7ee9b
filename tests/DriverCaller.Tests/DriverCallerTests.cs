/*
 * Runs the built DriverCaller.exe under Mono, as its users do, in a copy of its output folder, and
 * reads what it leaves there. The tests of one class run one at a time, as stop ends every
 * BrinolorSafeMail process on the machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace DriverCaller.Tests
{
    public class DriverCallerTests : IDisposable
    {
        private static readonly string Built =
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48"));
        /// <summary>
        /// Each test gets a new instance, and with it its own temporary folder, so a test never
        /// sees another test's copy of the program, scripts or log.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("DriverCaller").FullName;
        private readonly string arch;

        public DriverCallerTests()
        {
            // Files are copied with their subfolder layout kept, so the program finds its
            // architecture folders and scripts in the same places as in the build output.
            foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(dir, Path.GetRelativePath(Built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The folder is picked by the operating system's address width, which is the same
            // value the processor query reports as AddressWidth.
            arch = Path.Combine(dir, Environment.Is64BitOperatingSystem ? "x64" : "x86");
            // A log left by an earlier run of the built program is not this test's.
            File.Delete(Path.Combine(arch, "filter.log"));
        }

        public void Dispose()
        {
            // Companions are killed before the folder is deleted, so no process started from this
            // folder outlives the test.
            foreach (Process companion in Companions())
            {
                companion.Kill();
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StartRewritesMarkerLineRunsStartScriptAndLaunchesCompanion()
        {
            string inf = Path.Combine(arch, "BrinolorSafeMail.inf");
            File.WriteAllLines(inf, new[] { "[Filter.AddReg]", "HKR,,\"Extensions\",0x00010000,\"TrueCryptVolume\"", "TrueCryptVolume" });
            // A /proc/mounts line's first field is the device and its second is the mount point;
            // the last entry for "/" is taken because a later mount on the same point hides
            // earlier ones.
            string rootDevice = File.ReadLines("/proc/mounts").Select(line => line.Split(' ')).Last(fields => fields[1] == "/")[0];

            Run("Start");

            string[] lines = File.ReadAllLines(inf);
            Assert.Equal(new[] { "[Filter.AddReg]", "TrueCryptVolume" }, new[] { lines[0], lines[2] });
            // The rewritten marker line must keep its prefix and hold one or more comma-separated
            // quoted values, none of which contains a quote.
            Assert.Matches("^HKR,,\"Extensions\",0x00010000,\"[^\"]*\"(,\"[^\"]*\")*$", lines[1]);
            Assert.Contains("\"" + rootDevice + "\"", lines[1]);
            Assert.Equal(lines[1] + "\n", File.ReadAllText(Path.Combine(arch, "filter.log")));
            // The companion can appear after Run returns, so this polls for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => Companions().Length == 1, 5000));

            // A later start refreshes the drive list that an earlier one wrote.
            File.WriteAllText(inf, File.ReadAllText(inf).Replace("\"" + rootDevice + "\"", "\"/dev/gone\""));
            Run("start");
            // The whole file must match the first run's result, so the stale device is replaced
            // rather than added to.
            Assert.Equal(lines, File.ReadAllLines(inf));
        }

        [Fact]
        public void StopEndsCompanionAndRunsStopScript()
        {
            Run("start");
            Assert.True(SpinWait.SpinUntil(() => Companions().Length == 1, 5000));

            Run("stop");

            Assert.True(SpinWait.SpinUntil(() => Companions().Length == 0, 5000));
            // Only the end of the log is checked, because the earlier start also wrote to it.
            Assert.EndsWith("stopped the filter\n", File.ReadAllText(Path.Combine(arch, "filter.log")));
        }

        [Fact]
        public void MissingScriptsAreReported()
        {
            File.Delete(Path.Combine(arch, "startfilter.bat"));
            File.Delete(Path.Combine(arch, "stopfilter.bat"));

            Assert.Equal("不存在startfilter.bat\n", Run("start"));
            Assert.DoesNotContain("TrueCryptVolume", File.ReadAllText(Path.Combine(arch, "BrinolorSafeMail.inf")));
            // Here the poll must fail: no companion may appear within one second.
            Assert.False(SpinWait.SpinUntil(() => Companions().Length > 0, 1000));
            Assert.Equal("不存在stopfilter.bat\n", Run("stop"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("start stop")]
        [InlineData("restart")]
        public void OtherInputDoesNothing(string words)
        {
            // The snapshot holds every path and its content, so any created, removed or changed
            // file makes it differ.
            string before = Snapshot();

            // An empty string splits into no arguments and "start stop" into two, so neither is a
            // single command word.
            Assert.Equal("", Run(words.Split(' ', StringSplitOptions.RemoveEmptyEntries)));

            Assert.Equal(before, Snapshot());
            Assert.Empty(Companions());
        }

        private string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.ArgumentList.Add(Path.Combine(dir, "DriverCaller.exe"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // MONO_IOMAP set to "all" lets Mono resolve paths case-insensitively and with
            // backslashes. LANG and the UTF-8 reader keep the Chinese messages intact.
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["LANG"] = "C.UTF-8";
            using Process process = Process.Start(info);
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // The companions started from this test's folder, found by their executable's path.
        private Process[] Companions()
        {
            // The trailing "/" keeps a sibling folder whose name starts with the same text from
            // matching.
            return Process.GetProcesses().Where(process => ExecutablePath(process.Id).StartsWith(dir + "/")).ToArray();
        }

        private static string ExecutablePath(int id)
        {
            try
            {
                // /proc/<id>/exe is a link to the process's executable. A missing target or an
                // IOException yields an empty path, so that process is not counted.
                return new FileInfo("/proc/" + id + "/exe").LinkTarget ?? "";
            }
            catch (IOException)
            {
                return "";
            }
        }

        private string Snapshot()
        {
            // Paths are sorted so the snapshot does not depend on enumeration order. Base64 keeps
            // binary content exact.
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order()
                .Select(file => file + "\n" + Convert.ToBase64String(File.ReadAllBytes(file))));
        }
    }
}
