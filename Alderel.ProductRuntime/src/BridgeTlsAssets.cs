using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace Alderel.ProductRuntime;
/// <summary>
/// The bridge's self-signed certificate for 127.0.0.1 and localhost, kept as two PEM files in the
/// owned state directory.
/// </summary>
public sealed record BridgeTlsAssets(string CertificatePath, string PrivateKeyPath)
{
    /// <summary>Reuses the pair while it loads and stays valid for another day; otherwise makes a new one.</summary>
    public static BridgeTlsAssets Ensure(string root)
    {
        root = SafePaths.Directory(root);
        var assets = new BridgeTlsAssets(SafePaths.Regular(Path.Combine(root, "bridge-tls.crt")), SafePaths.Regular(Path.Combine(root, "bridge-tls.key")));
        if (File.Exists(assets.CertificatePath) && File.Exists(assets.PrivateKeyPath))
            try
            {
                using var existing = X509Certificate2.CreateFromPemFile(assets.CertificatePath, assets.PrivateKeyPath);
                if (existing.NotBefore <= DateTime.Now && existing.NotAfter > DateTime.Now.AddDays(1)) return assets;
            }
            catch (CryptographicException) { }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // The key is written first, so a certificate on disk always has its key beside it.
        GameFileSafety.Publish(assets.PrivateKeyPath, System.Text.Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem()));
        GameFileSafety.Publish(assets.CertificatePath, System.Text.Encoding.ASCII.GetBytes(certificate.ExportCertificatePem()));
        return assets;
    }
}
