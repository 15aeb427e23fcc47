/*
 * Adds the certificate embedded as AmazonRootCA1.cer to the current user's Root store unless it is
 * already there. It does nothing when the resource is missing and swallows every error.
 */
using System.IO;

namespace welretec.Services.Tls;

// 패키지에 번들된 Amazon Root CA 1 을 CurrentUser Root store 에 idempotent 등록.
public static class RootCertInstaller
{
    public static void EnsureAmazonRootCA1Installed()
    {
        try
        {
            using var s = typeof(RootCertInstaller).Assembly.GetManifestResourceStream("AmazonRootCA1.cer");
            if (s == null) return;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(ms.ToArray());

            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.Root,
                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            // Contains compares certificates, so repeated calls add it only once.
            if (!store.Certificates.Contains(x509)) store.Add(x509);
        }
        catch
        {
            // 자동등록 실패는 진입 차단 사유가 아님.
        }
    }
}
