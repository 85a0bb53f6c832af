// Stand-in for the SslCertBinding.Net package (NuGet doesn't serve it here) and the Windows HTTP server's
// SSL bindings behind it (netsh http ... sslcert): the bindings are kept, one a line, in a file in the
// machine's common application data folder, so that they last from one run to the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SslCertBinding.Net
{
    public class CertificateBinding
    {
        public CertificateBinding(string certificateThumbprint, StoreName certificateStoreName, IPEndPoint ipPort, Guid appId)
        {
            Thumbprint = certificateThumbprint;
            StoreName = certificateStoreName.ToString();
            IpPort = ipPort;
            AppId = appId;
        }

        public string Thumbprint { get; }

        public string StoreName { get; }

        public IPEndPoint IpPort { get; }

        public Guid AppId { get; }
    }

    public class CertificateBindingConfiguration
    {
        private static readonly string FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SslCertBinding.Net", "bindings.txt");

        public CertificateBinding[] Query(IPEndPoint ipPort)
        {
            return Load().Where(b => b.IpPort.Equals(ipPort)).ToArray();
        }

        public void Bind(CertificateBinding binding)
        {
            Save(Load().Where(b => !b.IpPort.Equals(binding.IpPort)).Concat(new[] { binding }));
        }

        public void Delete(IPEndPoint ipPort)
        {
            var bindings = Load();
            if (bindings.RemoveAll(b => b.IpPort.Equals(ipPort)) == 0)
            {
                throw new InvalidOperationException($"The SSL binding for {ipPort} doesn't exist");
            }
            Save(bindings);
        }

        private static List<CertificateBinding> Load()
        {
            if (!File.Exists(FileName))
            {
                return new List<CertificateBinding>();
            }
            return File.ReadAllLines(FileName).Select(l => l.Split(' '))
                .Select(f => new CertificateBinding(f[2], (StoreName)Enum.Parse(typeof(StoreName), f[3]), new IPEndPoint(IPAddress.Parse(f[0]), int.Parse(f[1])), Guid.Parse(f[4])))
                .ToList();
        }

        private static void Save(IEnumerable<CertificateBinding> bindings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllLines(FileName, bindings.Select(b => $"{b.IpPort.Address} {b.IpPort.Port} {b.Thumbprint} {b.StoreName} {b.AppId}"));
        }
    }
}
