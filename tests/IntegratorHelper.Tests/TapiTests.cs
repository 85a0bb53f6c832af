/*
 * Drives the helper's TAPI driver, TAPI handler, startup dialing and SELFTEST actions. It checks
 * the telephony provider list and the App Paths entries in the machine registry, which the tests
 * reach as files and folders through Helper.RegistryValues and Helper.RegistryFolder. Some tests
 * move a registry folder aside to simulate a missing or unwritable key, and a finally block moves
 * it back so later tests find it intact. Provider entries are numbered from 0 to NumProviders-1,
 * so a newly added entry's index equals the old count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace IntegratorHelper.Tests
{
    [Collection("machine")]
    public class TapiTests
    {
        private const string ProvidersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Providers";

        private static Dictionary<string, string> Providers()
        {
            return Helper.RegistryValues(Helper.LocalMachine, ProvidersKey);
        }

        [Fact]
        public void TapiDriversAreAddedOnceAndRemovedWithTheEntriesAfterThemMovedDown()
        {
            // Reads the counts before any change, so later assertions are relative to the
            // providers already installed. For example, with NumProviders 3 the new driver lands
            // at ProviderFileName3 with ProviderId equal to the old NextProviderId.
            var count = int.Parse(Providers()["NumProviders"]);
            var id = int.Parse(Providers()["NextProviderId"]);

            // readStderr captures the diagnostic line naming the provider id being configured,
            // which must equal the NextProviderId read above. The name parameter ends up as the
            // DisplayName under the UC key.
            var enable = Helper.Run("--action=ENABLE --name=TAPIDRIVER --params=\"name=Desk Phone;show=1\"", readStderr: true);
            Assert.Equal(0, enable.ExitCode);
            Assert.Contains($"lineConfigProvider: configuring provider {id}", enable.Error);
            Assert.Equal("Desk Phone", Helper.RegistryValues(Helper.LocalMachine, @"SOFTWARE\UC")["DisplayName"]);
            Assert.Equal("TAPIDRIVER=True", Helper.Run("--action=PRINT --name=TAPIDRIVER").Out.Trim());
            // A second ENABLE of TAPIDRIVER must not add another entry; NumProviders rises by
            // exactly 2 only because TAPIFULLDRIVER adds one.
            Assert.Equal(0, Helper.Run("--action=ENABLE --name=TAPIDRIVER").ExitCode);
            Assert.Equal(0, Helper.Run("--action=ENABLE --name=TAPIFULLDRIVER").ExitCode);
            var providers = Providers();
            Assert.Equal(count + 2, int.Parse(providers["NumProviders"]));
            Assert.Equal(Path.Combine(Helper.Dir, "x64", "ucTapiDriver.dll"), providers["ProviderFileName" + count]);
            Assert.Equal(id, int.Parse(providers["ProviderId" + count]));
            Assert.Equal("UcFullDriver.tsp", providers["ProviderFileName" + (count + 1)]);

            // Removing the driver at index count shifts the full driver down from count+1 to
            // count. It keeps its own id, id + 1, and no entry remains at count+1.
            Assert.Equal(0, Helper.Run("--action=DISABLE --name=TAPIDRIVER").ExitCode);
            providers = Providers();
            Assert.Equal(count + 1, int.Parse(providers["NumProviders"]));
            Assert.Equal("UcFullDriver.tsp", providers["ProviderFileName" + count]);
            Assert.Equal(id + 1, int.Parse(providers["ProviderId" + count]));
            Assert.False(providers.ContainsKey("ProviderFileName" + (count + 1)));
            Assert.Equal("TAPIDRIVER=False", Helper.Run("--action=PRINT --name=TAPIDRIVER").Out.Trim());
            // Disabling the full driver as well returns NumProviders to its starting value.
            Assert.Equal(0, Helper.Run("--action=DISABLE --name=TAPIFULLDRIVER").ExitCode);
            Assert.Equal(count, int.Parse(Providers()["NumProviders"]));
        }

        [Fact]
        public void EnableTapiDriverFailsWithoutTheProvidersKey()
        {
            // Moving the folder makes the Providers key vanish. ENABLE must then fail with exit
            // code 255 and report the missing key on stderr.
            var key = Helper.RegistryFolder(Helper.LocalMachine, ProvidersKey);
            Directory.Move(key, key + ".moved");
            try
            {
                var result = Helper.Run("--action=ENABLE --name=TAPIDRIVER");
                Assert.Equal(255, result.ExitCode);
                Assert.Contains("Key doesn't exist", result.Error);
            }
            finally
            {
                Directory.Move(key + ".moved", key);
            }
        }

        [Fact]
        public void TapiHandlerIsRegisteredAndHandedBackToTheDialer()
        {
            const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
            Assert.Equal(0, Helper.Run("--action=ENABLE --name=TAPIHANDLER").ExitCode);
            Assert.Equal("TAPIHANDLER=True", Helper.Run("--action=PRINT --name=TAPIHANDLER").Out.Trim());
            // Both App Paths entries point at the helper's own executable, the one registered as
            // Dialer.exe included.
            Assert.Equal(Helper.Exe, Helper.RegistryValues(Helper.LocalMachine, AppPaths + "Dialer.exe")[""]);
            Assert.Equal(Helper.Exe, Helper.RegistryValues(Helper.LocalMachine, AppPaths + "IntegratorHelper.exe")[""]);

            Assert.Equal(0, Helper.Run("--action=DISABLE --name=TAPIHANDLER").ExitCode);
            // DISABLE hands RequestMakeCall back to Dialer.exe in the current user's
            // HandoffPriorities, which is kept in the mono registry under the HOME directory.
            var handoff = Helper.RegistryValues(Environment.GetEnvironmentVariable("HOME") + "/.mono/registry/CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\Telephony\HandoffPriorities");
            Assert.Equal("Dialer.exe", handoff["RequestMakeCall"]);
            Assert.Equal("TAPIHANDLER=False", Helper.Run("--action=PRINT --name=TAPIHANDLER").Out.Trim());

            // Putting a plain file where the Dialer.exe key folder was makes ENABLE unable to
            // write that key, so it must exit 255.
            var dialer = Helper.RegistryFolder(Helper.LocalMachine, AppPaths + "Dialer.exe");
            Directory.Move(dialer, dialer + ".moved");
            File.WriteAllText(dialer, "");
            try
            {
                Assert.Equal(255, Helper.Run("--action=ENABLE --name=TAPIHANDLER").ExitCode);
            }
            finally
            {
                File.Delete(dialer);
                Directory.Move(dialer + ".moved", dialer);
            }
        }

        [Fact]
        public void StartWithoutArgumentsDialsThePendingTapiRequest()
        {
            Helper.StartAfresh();
            // The number passed as Run's second argument is dialed when the helper starts with no
            // arguments; the logged line shows it with the spaces removed, "+49301234". A repeated
            // run without arguments must then exit 255.
            Assert.Equal(0, Helper.Run("", "+49 30 1234").ExitCode);
            Helper.AssertIntegratorLines("Started:", "MakeCall +49301234");
            Assert.Equal(255, Helper.Run("").ExitCode);
        }

        [Fact]
        public void SelfTestFlipsEachStateAndRestoresIt()
        {
            var result = Helper.Run("--action=SELFTEST --name=ALL");
            Assert.Equal(0, result.ExitCode);
            var before = new[] { "TAPIDRIVER=False", "TAPIHANDLER=False", "CALLTO=False" };
            var flipped = new[] { "TAPIDRIVER=True", "TAPIHANDLER=True", "CALLTO=True" };
            // SELFTEST prints the three states, then the flipped states, then the original states
            // again, nine lines in all. The expected arrays assume all three features start out
            // disabled.
            Assert.Equal(before.Concat(flipped).Concat(before), result.Out.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            // A separate PRINT confirms that the restored state persists after SELFTEST exits.
            Assert.Equal("CALLTO=False", Helper.Run("--action=PRINT --name=CALLTO").Out.Trim());
        }
    }
}
