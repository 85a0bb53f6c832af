/*
 * Runs IntegratorHelper.exe under Mono with command lines of every accepted form and checks the
 * exit code, output, log and Mono's registry files. The "machine" collection shares the
 * MachineState fixture, which saves the registry and bindings before the tests and puts them back
 * afterwards.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IntegratorHelper.Tests
{
    [Collection("machine")]
    public class CommandLineTests
    {
        /// <summary>
        /// "%1" is where the shell puts the clicked URL.
        /// </summary>
        private const string HandlerCommand = "--action=DIAL --name=CALLTO --params=\"%1\"";

        [Fact]
        public void EnableCallToWritesTheUrlHandlersAndDisableRemovesThem()
        {
            // ENABLE CALLTO has to register each of the four protocols, each with the handler in
            // its key's default value, the empty name.
            var enable = Helper.Run("--action=ENABLE --name=CALLTO");
            Assert.Equal(0, enable.ExitCode);
            foreach (var protocol in new[] { "dial", "callto", "tel", "sip" })
            {
                var command = Helper.RegistryValues("/etc/mono/registry/ClassesRoot", protocol + @"\shell\open\command")[""];
                Assert.Equal($"\"{Helper.Exe}\" {HandlerCommand}", command);
            }
            Assert.Equal("CALLTO=True", Helper.Run("--action=PRINT --name=CALLTO").Out.Trim());

            // DISABLE removes the keys' folders, which is checked here for tel.
            Assert.Equal(0, Helper.Run("--action=DISABLE --name=CALLTO").ExitCode);
            Assert.False(Directory.Exists("/etc/mono/registry/ClassesRoot/tel"));
            Assert.Equal("CALLTO=False", Helper.Run("--action=PRINT --name=CALLTO").Out.Trim());
        }

        /// <summary>
        /// The program-name form is "Name:ACTION,NAME[,params]"; the action is matched in any case,
        /// and a third field is accepted.
        /// </summary>
        [Theory]
        [InlineData("IntegratorHelper:PRINT,CALLTO")]
        [InlineData("IntegratorLaunch:print,CALLTO,extra")]
        public void AlternativeCommandLinesRunTheAction(string commandLine)
        {
            var result = Helper.Run(commandLine);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("CALLTO=False", result.Out.Trim());
        }

        /// <summary>
        /// The error names the program in its own case even when it is written in lower case;
        /// ",+4930" gives an empty user.
        /// </summary>
        [Theory]
        [InlineData("IntegratorHelper:PRINT", "IntegratorHelper command line must have at least two parameters")]
        [InlineData("integratorlaunch:PRINT", "IntegratorLaunch command line must have at least two parameters")]
        [InlineData(",+4930", "User is not specified")]
        public void BadCommandLinesFail(string commandLine, string error)
        {
            var result = Helper.Run(commandLine);
            Assert.NotEqual(0, result.ExitCode);
            Assert.Contains(error, result.Log);
        }

        [Theory]
        [InlineData("--action=PRINT --name=FOO", "'FOO' is not supported")]
        [InlineData("--action=ENABLE --name=FOO", "'FOO' is not supported")]
        [InlineData("--action=FOO --name=BAR", "FOO=BAR")]
        [InlineData("--action=RUN --name=FOO", "FOO is not supported")]
        public void UnsupportedActionsAndNamesFailOnStderr(string commandLine, string error)
        {
            // Stderr is read because the unhandled NotSupportedException appears there; an unknown
            // action is reported as "FOO=BAR".
            var result = Helper.Run(commandLine, readStderr: true);
            Assert.Equal(255, result.ExitCode);
            Assert.Contains("System.NotSupportedException: " + error, result.Error);
        }

        [Fact]
        public void EchoShowsAMessageBox()
        {
            // It is started directly, not through Helper.Run, because the message box keeps it
            // running until it is killed.
            var info = new ProcessStartInfo("mono", $"\"{Helper.Exe}\" --action=ECHO --name=hello") { UseShellExecute = false };
            using (var echo = Process.Start(info))
            {
                var windows = string.Empty;
                // xwininfo lists every window title and is polled up to 60 times, 500 ms apart,
                // for about 30 seconds in all.
                for (var i = 0; i < 60 && !windows.Contains("--name=hello"); i++)
                {
                    Thread.Sleep(500);
                    var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                    windows = xwininfo.StandardOutput.ReadToEnd();
                }
                // Killing the process before the last assert keeps a failure from leaving it
                // running.
                Assert.False(echo.HasExited);
                echo.Kill();
                // The title puts the exe path and the arguments, unquoted, after "Echo: ".
                Assert.Contains("\"Echo: " + Helper.Exe + " --action=ECHO --name=hello\"", windows);
            }
        }
    }
}
