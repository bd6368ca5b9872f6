using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Nexus.Coordinator.Service.Options;

namespace Nexus.Coordinator.Service.Security;

/// <summary>
/// The self-signed TLS certificate of the worker and admin listeners. It is stored as PKCS#12 with
/// its private key, so the fingerprint workers pin stays the same across restarts.
/// </summary>
public static class CoordinatorCertificate
{
    private const string FileName = "coordinator-certificate.pfx";

    public static X509Certificate2 LoadOrCreate(CoordinatorOptions options)
    {
        var path = PathOf(options);
        return File.Exists(path)
            ? X509CertificateLoader.LoadPkcs12FromFile(path, options.CertificatePassword, X509KeyStorageFlags.Exportable)
            : CreateForSetup(options, options.WorkerAddress, [options.WorkerAddress]);
    }

    /// <summary>
    /// Makes and stores a new certificate for the chosen address; the other addresses become
    /// subject alternative names too.
    /// </summary>
    public static X509Certificate2 CreateForSetup(CoordinatorOptions options, string networkAddress, IEnumerable<string> addresses)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Nexus Coordinator {networkAddress}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Dns.GetHostName());
        foreach (var address in addresses.Append(networkAddress).Distinct())
        {
            if (IPAddress.TryParse(address, out var parsed))
                names.AddIpAddress(parsed);
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        var pfx = created.Export(X509ContentType.Pkcs12, options.CertificatePassword);
        var path = PathOf(options);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, options.CertificatePassword, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Hex SHA-256 of the raw certificate, the value a worker computes and pins.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    private static string PathOf(CoordinatorOptions options)
        => Path.GetFullPath(Environment.ExpandEnvironmentVariables(
            options.CertificatePath ?? Path.Combine(options.DataRoot, FileName)));
}
