using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegratorHelper.Tests
{
    // The tests change the machine (Mono's registry, the SSL bindings, Integrator processes): they run one at a
    // time, and this puts the registry and the bindings back and kills the Integrators when they are done.
    public class MachineState : IDisposable
    {
        private const string Saved = "/tmp/IntegratorHelper.Tests.saved";
        private static readonly string[] Folders = { "/etc/mono/registry", Environment.GetEnvironmentVariable("HOME") + "/.mono/registry", "/usr/share/SslCertBinding.Net" };

        public MachineState()
        {
            Helper.Shell($"rm -rf {Saved}; mkdir -p {Saved}" + string.Concat(Folders.Select((f, i) => $"; [ ! -d {f} ] || cp -a {f} {Saved}/{i}")));
        }

        public void Dispose()
        {
            Helper.KillIntegrators();
            Helper.Shell(string.Concat(Folders.Select((f, i) => $"rm -rf {f}; [ ! -d {Saved}/{i} ] || cp -a {Saved}/{i} {f}; ")));
        }
    }

    [CollectionDefinition("machine")]
    public class MachineCollection : ICollectionFixture<MachineState>
    {
    }

    public class Result
    {
        public int ExitCode;
        public string Out;
        public string Error;
        public string Log;
    }

    public static class Helper
    {
        // Mono's registry folder of HKEY_LOCAL_MACHINE
        public const string LocalMachine = "/etc/mono/registry/LocalMachine";

        public static readonly string Dir = FindExeDir();
        public static readonly string Exe = Path.Combine(Dir, "IntegratorHelper.exe");
        public static readonly string IntegratorLog = Path.Combine(Dir, "Integrator.log");

        private static string FindExeDir()
        {
            var testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var configuration = testDir.Parent.Name;
            return Path.GetFullPath(Path.Combine(testDir.FullName, "../../../../../src/bin", configuration, "net48"));
        }

        // Runs IntegratorHelper.exe as the README's start command does. Output is read from the program's own
        // .out/.err files, not through pipes: an Integrator that it starts would inherit them and hold them open.
        public static Result Run(string arguments, string tapiRequest = null, bool readStderr = false)
        {
            var info = new ProcessStartInfo("mono", $"\"{Exe}\" {arguments}") { UseShellExecute = false, RedirectStandardError = readStderr };
            info.EnvironmentVariables.Remove("TAPI_REQUEST_MAKECALL");
            if (tapiRequest != null)
            {
                info.EnvironmentVariables["TAPI_REQUEST_MAKECALL"] = tapiRequest;
            }
            using (var process = Process.Start(info))
            {
                var stderr = readStderr ? process.StandardError.ReadToEnd() : string.Empty;
                Assert.True(process.WaitForExit(120000), "IntegratorHelper didn't exit: " + arguments);
                var file = Path.Combine(Path.GetTempPath(), "IntegratorHelper" + process.Id);
                return new Result
                {
                    ExitCode = process.ExitCode,
                    Out = File.ReadAllText(file + ".out"),
                    Error = File.ReadAllText(file + ".err") + stderr,
                    Log = File.ReadAllText(file + ".log"),
                };
            }
        }

        public static void Shell(string command)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", $"-c \"{command}\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        // The folder in which Mono's registry keeps a key
        public static string RegistryFolder(string root, string key)
        {
            return Path.Combine(root, key.ToLowerInvariant().Replace('\\', '/'));
        }

        // The values of a key as Mono's registry keeps them on disk (this process would cache them)
        public static Dictionary<string, string> RegistryValues(string root, string key)
        {
            var file = Path.Combine(RegistryFolder(root, key), "values.xml");
            return !File.Exists(file) ? new Dictionary<string, string>()
                : XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        // Integrators that are running: a killed one stays a zombie until the machine's init reaps it
        public static Process[] Integrators()
        {
            return Process.GetProcessesByName("Integrator").Where(p => !File.Exists($"/proc/{p.Id}/stat") || File.ReadAllText($"/proc/{p.Id}/stat").Split(' ')[2] != "Z").ToArray();
        }

        // Under Mono, WaitForExit doesn't wait for a process that isn't a child: wait until init has reaped those
        // that were killed, as IntegratorHelper counts them until then
        public static void AwaitReaped()
        {
            for (var i = 0; i < 100 && Process.GetProcessesByName("Integrator").Length > Integrators().Length; i++)
            {
                Thread.Sleep(100);
            }
        }

        public static void KillIntegrators()
        {
            foreach (var process in Integrators())
            {
                process.Kill();
            }
            Thread.Sleep(100);
            AwaitReaped();
        }

        // The Integrator writes a command once it has read it, maybe after IntegratorHelper has exited
        public static void AssertIntegratorLines(params string[] expected)
        {
            var lines = new string[0];
            for (var i = 0; i < 50 && !lines.SequenceEqual(expected); i++)
            {
                Thread.Sleep(100);
                lines = File.Exists(IntegratorLog) ? File.ReadAllLines(IntegratorLog) : lines;
            }
            Assert.Equal(expected, lines);
        }

        public static void StartAfresh()
        {
            KillIntegrators();
            File.Delete(IntegratorLog);
        }
    }
}
