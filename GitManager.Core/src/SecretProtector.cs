/*
 * Protects stored secrets, such as the HTTPS PFX password, with DPAPI in the local-machine scope,
 * so the service account and the management tool on the same machine can both read them back, and
 * checks that an HTTPS certificate can serve: it must carry its private key and be within its
 * validity period.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GitManager.Core;

public static class SecretProtector
{
    /// <summary>
    /// The entropy ties the blobs to this program, so other DPAPI users on the machine cannot
    /// unprotect them by accident.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GitManager.SecretProtector");

    public static string Protect(string secret)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine));

    /// <summary>
    /// An empty value stays empty, which a PFX without a password needs.
    /// </summary>
    public static string Unprotect(string protectedSecret)
        => string.IsNullOrEmpty(protectedSecret) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.LocalMachine));
}

public static class CertificateValidator
{
    public static void Validate(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey) throw new InvalidOperationException("The HTTPS certificate has no private key.");
        var now = DateTime.Now;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
            throw new InvalidOperationException($"The HTTPS certificate is not valid now (valid from {certificate.NotBefore:u} to {certificate.NotAfter:u}).");
    }
}
