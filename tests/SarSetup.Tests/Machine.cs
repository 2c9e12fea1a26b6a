using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SarSetup.Tests
{
    /// <summary>
    /// The stand-in machine of stubs/run: the one these tests run in ($SARSETUP_MACHINE, for the
    /// code called in this process), and new ones for the console modes.
    /// </summary>
    internal static class Machine
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        public static readonly string Current = Environment.GetEnvironmentVariable("SARSETUP_MACHINE")
            ?? throw new InvalidOperationException("Run the tests with stubs/run --test.");

        /// <summary>Under Mono the Windows folders are relative to the current folder, as in stubs/run.</summary>
        static Machine()
        {
            Directory.SetCurrentDirectory(Current);
        }

        public static string Release(string machine = null) => Path.Combine(machine ?? Current, "release");

        /// <summary>A new machine, laid out by stubs/run.</summary>
        public static string Create()
        {
            string machine = Path.Combine(Path.GetTempPath(), "sarsetup-test-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(0, SarSetup(machine, "--status").Exit);
            return machine;
        }

        /// <summary>Runs SarSetup in a machine through stubs/run; the output without the CR of each line.</summary>
        public static (int Exit, string Output) SarSetup(string machine, string arguments)
        {
            return Start(Path.Combine(Root, "stubs", "run"), "--machine \"" + machine + "\" " + arguments, Root);
        }

        /// <summary>The stand-in msiexec.exe of a machine, as a user runs it by hand.</summary>
        public static int Msiexec(string machine, string arguments)
        {
            return Start(Path.Combine(machine, "msiexec.exe"), arguments, machine).Exit;
        }

        public static int InstallSar(string machine = null)
        {
            return Msiexec(machine ?? Current, "/i \"" + Path.Combine(Release(machine), ReleaseInfo.MsiFileName) + "\" /qn");
        }

        /// <summary>What the release's install script does for -SarAsio: .orig, then the modified DLL.</summary>
        public static void PutModifiedSarAsio(string machine = null)
        {
            string dll = Path.Combine(machine ?? Current, "Synchronous Audio Router", ReleaseInfo.SarAsioFileName);
            File.Copy(dll, dll + ".orig");
            File.Copy(Path.Combine(Release(machine), ReleaseInfo.SarAsioFileName), dll, true);
        }

        public static (int Exit, string Output) Start(string file, string arguments, string directory)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = directory
            };
            info.EnvironmentVariables["SARSETUP_NO_BUILD"] = "1";
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Replace("\r\n", "\n"));
            }
        }

        /// <summary>Puts the machine of this process back to nothing installed.</summary>
        public static void Reset()
        {
            Start(Path.Combine(Release(), "SarHost.exe"), "--stop", Current);
            foreach (string path in new[]
            {
                "Synchronous Audio Router", "drivers", "home/.config/SynchronousAudioRouter", "home/.local/share/SarHost",
                "home/.mono/registry", "registry/LocalMachine/software/asio/synchronous audio router",
                "registry/LocalMachine/system/currentcontrolset/services", "registry/LocalMachine/software/microsoft"
            }.Select(path => Path.Combine(Current, path)).Where(Directory.Exists))
            {
                Directory.Delete(path, true);
            }
        }
    }
}
