// Stand-in for a public certificate authority: a throwaway CA made when a TLS stand-in first starts,
// and the server certificate (localhost, 127.0.0.1, ::1) the SMTP and web push stand-ins present.
// .NET on Linux trusts the CA through the file that SSL_CERT_FILE names, which must be set BEFORE
// the process starts (the runtime reads the variable natively, so setting it from code does not
// work); this class adds the CA to that file. Nothing machine-wide is changed.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BusinessPlatform.Stubs;

public static class StubCertificates
{
    /// <summary>First line of every block this class writes; blocks without it are never touched.</summary>
    public const string Marker = "# BusinessPlatform stubs: throwaway test CA";

    private static readonly Lazy<(X509Certificate2 Ca, X509Certificate2 Server)> Pair = new(Create);

    /// <summary>The CA that signed <see cref="Server"/> (public part only).</summary>
    public static X509Certificate2 Authority => Pair.Value.Ca;

    /// <summary>The server certificate with its private key.</summary>
    public static X509Certificate2 Server
    {
        get { EnsureTrusted(); return Pair.Value.Server; }
    }

    private static readonly object Gate = new();
    private static bool _trusted;

    /// <summary>
    /// Adds the CA to the file SSL_CERT_FILE names (creating it when absent), dropping expired
    /// blocks this class wrote earlier. Refuses a file that it did not write.
    /// </summary>
    public static void EnsureTrusted()
    {
        lock (Gate)
        {
            if (_trusted) return;
            string? path = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException(
                    "The TLS stand-ins need SSL_CERT_FILE set, before the process starts, to a file of their own " +
                    "(e.g. export SSL_CERT_FILE=$TMPDIR/bp-stubs-ca.pem); they add their throwaway CA to it.");
            string old = File.Exists(path) ? File.ReadAllText(path) : "";
            if (old.Length > 0 && !old.StartsWith(Marker, StringComparison.Ordinal))
                throw new InvalidOperationException($"SSL_CERT_FILE ({path}) was not written by the stand-ins; point it at a file of their own.");

            var kept = new StringBuilder();
            foreach (string block in old.Split(Marker + "\n", StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    if (X509Certificate2.CreateFromPem(block).NotAfter > DateTime.Now) kept.Append(Marker).Append('\n').Append(block);
                }
                catch (CryptographicException) { }
            }
            kept.Append(Marker).Append('\n').Append(Authority.ExportCertificatePem()).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, kept.ToString());
            _trusted = true;
        }
    }

    private static (X509Certificate2, X509Certificate2) Create()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caReq = new CertificateRequest($"CN=BusinessPlatform stubs CA {Guid.NewGuid():N}", caKey, HashAlgorithmName.SHA256);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
        using X509Certificate2 caWithKey = caReq.CreateSelfSigned(now.AddHours(-1), now.AddDays(1));

        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        san.AddIpAddress(System.Net.IPAddress.IPv6Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caWithKey, true, false));
        using X509Certificate2 signed = req.Create(caWithKey, now.AddHours(-1), now.AddDays(1).AddMinutes(-1),
            RandomNumberGenerator.GetBytes(16));
        // A PKCS#12 round trip gives a key that SslStream can use as a server on every platform.
        X509Certificate2 server = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(serverKey).Export(X509ContentType.Pkcs12), null);
        return (X509CertificateLoader.LoadCertificate(caWithKey.RawData), server);
    }
}
