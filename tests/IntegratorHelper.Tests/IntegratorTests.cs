/*
 * Checks how IntegratorHelper starts, reuses and replaces Integrator processes and sends them
 * commands. The constructor kills any running Integrators and deletes the Integrator's log before
 * each test. The Integrator writes "Started: <args>" and each command line it reads to that log,
 * and AssertIntegratorLines compares its lines in order.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IntegratorHelper.Tests
{
    [Collection("machine")]
    public class IntegratorTests
    {
        public IntegratorTests()
        {
            Helper.StartAfresh();
        }

        /// <summary>
        /// Waits for killed Integrators to be reaped, requires exactly one to be running, and
        /// compares its /proc command line, with NULs turned into spaces, with the exe path
        /// followed by the expected arguments.
        /// </summary>
        private static void AssertRunning(string arguments)
        {
            Helper.AwaitReaped();
            var integrator = Assert.Single(Helper.Integrators());
            Assert.Equal(Path.Combine(Helper.Dir, "Integrator.exe") + " " + arguments, File.ReadAllText($"/proc/{integrator.Id}/cmdline").Replace('\0', ' ').Trim());
        }

        [Fact]
        public void RunIntegratorStartsItForTheUserAndReplacesItForAnother()
        {
            // The params "user=alice;tel=+4930123" become the arguments "--user=alice
            // --tel=+4930123".
            Assert.Equal(0, Helper.Run("--action=RUN --name=INTEGRATOR --params=\"user=alice;tel=+4930123\"").ExitCode);
            AssertRunning("--user=alice --tel=+4930123");
            var alice = Helper.Integrators().Single().Id;

            // The same user leaves the running Integrator in place with the same pid, so no second
            // "Started" line is written for alice.
            Assert.Equal(0, Helper.Run("--action=RUN --name=INTEGRATOR --params=\"user=alice;tel=+4930123\"").ExitCode);
            Assert.Equal(alice, Helper.Integrators().Single().Id);
            // "ali" is a prefix of "alice", but it is still another user and gets a new
            // Integrator.
            Assert.Equal(0, Helper.Run("--action=RUN --name=INTEGRATOR --params=user=ali").ExitCode);
            AssertRunning("--user=ali");

            Assert.Equal(0, Helper.Run("--action=RUN --name=INTEGRATOR --params=user=bob").ExitCode);
            AssertRunning("--user=bob");
            // The program-name form and the bare "user,tel" form start Integrators in the same way
            // as RUN.
            Assert.Equal(0, Helper.Run("IntegratorLaunch:RUN,INTEGRATOR,user=carol").ExitCode);
            AssertRunning("--user=carol");
            Assert.Equal(0, Helper.Run("dave,+4930").ExitCode);
            AssertRunning("--user=dave --tel=+4930");
            Helper.AssertIntegratorLines("Started: --user=alice --tel=+4930123", "Started: --user=ali", "Started: --user=bob", "Started: --user=carol", "Started: --user=dave --tel=+4930");
        }

        [Fact]
        public void RunIntegratorFailsWithoutUserOrWithTwoIntegrators()
        {
            var noUser = Helper.Run("--action=RUN --name=INTEGRATOR --params=tel=+4930");
            Assert.Equal(255, noUser.ExitCode);
            Assert.Contains("User is not specified", noUser.Error);

            // Two Integrators are started outside IntegratorHelper, so it can't tell which one to
            // keep and fails.
            Process.Start(Path.Combine(Helper.Dir, "Integrator.exe"), "--user=one");
            Process.Start(Path.Combine(Helper.Dir, "Integrator.exe"), "--user=two");
            var two = Helper.Run("--action=RUN --name=INTEGRATOR --params=user=one");
            Assert.Equal(255, two.ExitCode);
            Assert.Contains("Multiple Integrators are running", two.Error);
        }

        [Fact]
        public void DialStartsTheIntegratorAndSendsTheNumber()
        {
            // CALLTO keeps the "tel:" prefix but drops the spaces, while LYNC drops the angle
            // brackets and "tel:"; DIAL starts the Integrator with no arguments, hence the bare
            // "Started:".
            Assert.Equal(0, Helper.Run("--action=DIAL --name=CALLTO --params=\"tel:+49 30 1234\"").ExitCode);
            Assert.Equal(0, Helper.Run("--action=DIAL --name=LYNC --params=\"<tel:+4930123>\"").ExitCode);
            Helper.AssertIntegratorLines("Started:", "MakeCall tel:+49301234", "MakeCall +4930123");
        }

        /// <summary>
        /// LYNC accepts only "&lt;tel:...&gt;": a sip URI, a number without brackets or one without
        /// a colon fails before any Integrator is started.
        /// </summary>
        [Theory]
        [InlineData("<sip:a@b.test>", "Protocol sip is not yet supported")]
        [InlineData("tel:+4930123", "Invalid numer format")]
        [InlineData("<tel+4930123>", "Number doesn't have a colon")]
        public void LyncDialFailsOnOtherNumbers(string number, string error)
        {
            var result = Helper.Run($"--action=DIAL --name=LYNC --params=\"{number}\"");
            Assert.Equal(255, result.ExitCode);
            Assert.Contains(error, result.Error);
            Assert.Empty(Helper.Integrators());
        }

        [Fact]
        public void ShowApiAddressAndRecordingCommandsReachTheIntegrator()
        {
            // SHOW and APIADDRESS send the name as their argument, while the recording commands
            // send an empty argument, so those lines end in a space.
            Assert.Equal(0, Helper.Run("--action=SHOW --name=contacts").ExitCode);
            Assert.Equal(0, Helper.Run("--action=APIADDRESS --name=https://localhost:8443").ExitCode);
            Assert.Equal(0, Helper.Run("--action=RECORDSUSPEND --name=recording").ExitCode);
            Assert.Equal(0, Helper.Run("--action=RECORDRESUME --name=recording").ExitCode);
            Helper.AssertIntegratorLines("Started:", "ShowView contacts", "RegisterApiAddress https://localhost:8443", "RecordSuspend ", "RecordResume ");
        }
    }
}
