/*
 * Runs the helper's SSL action end to end against machine-wide state. Each test runs ENABLE, PRINT
 * and DISABLE through Helper.Run, then reads back the LocalMachine certificate stores, a bindings
 * text file and the settings registry key. Find and HostNames inspect certificates, and Bindings
 * reads the port bindings one line at a time. Both test classes share the "machine" collection, so
 * xUnit runs them one at a time rather than in parallel.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace IntegratorHelper.Tests
{
    [Collection("machine")]
    public class SslTests
    {
        private const string Settings = @"SOFTWARE\UC\IntegratorHelper";

        /// <summary>
        /// Matches the exact Subject string, so "CN=IntegratorCA" never matches
        /// "CN=IntegratorCA-8443". Returning an array lets callers assert either Single or Empty.
        /// </summary>
        private static X509Certificate2[] Find(StoreName storeName, string subject)
        {
            using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject == subject).ToArray();
            }
        }

        private static string[] Bindings()
        {
            const string file = "/usr/share/SslCertBinding.Net/bindings.txt";
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        private static string HostNames(X509Certificate2 cert)
        {
            return cert.Extensions["2.5.29.17"].Format(false);
        }

        [Fact]
        public void EnableSslMakesTheCertificatesAndTheBindingAndDisableRemovesThem()
        {
            const string enable = "--action=ENABLE --name=SSL --params=\"port=8443;host=localhost,api.example.test\"";
            // ENABLE runs twice to check that it is idempotent: the Single assertions below fail
            // if the second run added another CA or API certificate.
            Assert.Equal(0, Helper.Run(enable).ExitCode);
            Assert.Equal(0, Helper.Run(enable).ExitCode);
            Assert.Single(Find(StoreName.Root, "CN=IntegratorCA-8443"));
            var api = Assert.Single(Find(StoreName.My, "CN=IntegratorApi-8443"));
            Assert.True(api.HasPrivateKey);
            Assert.Equal("CN=IntegratorCA-8443", api.Issuer);
            Assert.Equal("DNS Name=localhost, DNS Name=api.example.test", HostNames(api));
            // The binding line holds the address, the port, the API certificate's thumbprint and
            // the store name "My", followed by a fixed GUID.
            Assert.Equal($"0.0.0.0 8443 {api.Thumbprint} My 214124cd-d05b-4309-9af9-9caa44b2b74a", Assert.Single(Bindings(), b => b.StartsWith("0.0.0.0 8443 ")));
            // Enabling sets SSLEnabledV2 to "1", while disabling deletes the value outright rather
            // than writing 0.
            Assert.Equal("1", Helper.RegistryValues(Helper.LocalMachine, Settings)["SSLEnabledV2"]);
            Assert.Equal("SSL=True", Helper.Run("--action=PRINT --name=SSL --params=port=8443").Out.Trim());

            Assert.Equal(0, Helper.Run("--action=DISABLE --name=SSL --params=port=8443").ExitCode);
            Assert.Empty(Find(StoreName.Root, "CN=IntegratorCA-8443"));
            Assert.Empty(Find(StoreName.My, "CN=IntegratorApi-8443"));
            Assert.DoesNotContain(Bindings(), b => b.StartsWith("0.0.0.0 8443 "));
            Assert.False(Helper.RegistryValues(Helper.LocalMachine, Settings).ContainsKey("SSLEnabledV2"));
            Assert.Equal("SSL=False", Helper.Run("--action=PRINT --name=SSL --params=port=8443").Out.Trim());
        }

        [Fact]
        public void EnableSslWithoutPortReplacesTheCertificatesOfEveryPortAndBindsNothing()
        {
            // Creates port-specific certificates first, so the portless ENABLE can be seen
            // replacing them; the bindings snapshot taken here must come through unchanged.
            Assert.Equal(0, Helper.Run("--action=ENABLE --name=SSL --params=port=9443").ExitCode);
            var bindings = Bindings();

            Assert.Equal(0, Helper.Run("--action=ENABLE --name=SSL").ExitCode);
            // Without a port, the certificate names lose their "-port" suffix and no binding line
            // is added or removed.
            Assert.Empty(Find(StoreName.My, "CN=IntegratorApi-9443"));
            Assert.Single(Find(StoreName.Root, "CN=IntegratorCA"));
            Assert.Equal("DNS Name=localhost, DNS Name=localhost.galnotec.net", HostNames(Assert.Single(Find(StoreName.My, "CN=IntegratorApi"))));
            Assert.Equal(bindings, Bindings());

            // Disabling port 9443 also removes the portless API certificate made by the previous
            // ENABLE.
            Assert.Equal(0, Helper.Run("--action=DISABLE --name=SSL --params=port=9443").ExitCode);
            Assert.Empty(Find(StoreName.My, "CN=IntegratorApi"));
            Assert.DoesNotContain(Bindings(), b => b.StartsWith("0.0.0.0 9443 "));
        }
    }
}
