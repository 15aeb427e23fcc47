/*
 * Builds HttpClient instances limited to TLS 1.2. A server certificate is accepted when the
 * platform reports no error, or when its chain builds to the bundled root. On Windows it uses
 * WinHttpHandler with proxies bypassed, wrapped so every request loses Expect and is forced to
 * HTTP/1.1; elsewhere it uses HttpClientHandler. An optional CookieContainer is wired into either
 * handler.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace welretec.Services.Tls;

public static class Win7HttpClientHandler
{
    // Amazon Root CA 1 — 서버가 사용하는 CA
    private static readonly X509Certificate2 AmazonRootCA1 = LoadBundledCert();

    public static HttpClient CreateClient(CookieContainer? cookies = null)
    {
        var handler = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? CreateWinHttp(cookies)
            : CreateDefault(cookies);
        // Turns off Expect: 100-continue by default for every request from this client.
        return new HttpClient(handler)
        {
            DefaultRequestHeaders = { ExpectContinue = false }
        };
    }

    private static HttpMessageHandler CreateWinHttp(CookieContainer? cookies)
    {
        var h = new WinHttpHandler
        {
            SslProtocols = SslProtocols.Tls12,
            CheckCertificateRevocationList = false,
            ServerCertificateValidationCallback = ValidateCert,
            WindowsProxyUsePolicy = WindowsProxyUsePolicy.DoNotUseProxy
        };
        // Without a container, WinHttpHandler keeps its default cookie policy.
        if (cookies != null)
        {
            h.CookieContainer = cookies;
            h.CookieUsePolicy = CookieUsePolicy.UseSpecifiedCookieContainer;
        }
        // Expect: 100-continue 헤더 제거 + HTTP/1.1 강제.
        return new WinHttpSanitizingHandler(h);
    }

    private static HttpMessageHandler CreateDefault(CookieContainer? cookies)
    {
        var h = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12,
            ServerCertificateCustomValidationCallback =
                (req, cert, chain, errors) => ValidateCert(req, cert, chain, errors)
        };
        if (cookies != null)
        {
            h.CookieContainer = cookies;
            h.UseCookies = true;
        }
        return h;
    }

    // 번들된 Amazon Root CA 1를 직접 trust anchor로 인식하는 커스텀 검증.
    // - 시스템에 신뢰된 루트가 없는 환경에서도 동작
    private static bool ValidateCert(
        HttpRequestMessage request, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        // A certificate the platform already accepts passes without the custom chain below.
        if (errors == SslPolicyErrors.None) return true;
        // Name mismatch is rejected before chain building, so the bundled root can only excuse
        // chain errors.
        if (cert == null) return false;
        // 호스트명 불일치는 체인과 무관하게 거부
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;

        // 직접 체인 빌드: Amazon Root CA 1을 신뢰 앵커로 사용
        using var verifyChain = new X509Chain();
        // CustomRootTrust makes the bundled root the only trust anchor for this chain, and
        // revocation is not checked.
        verifyChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        verifyChain.ChainPolicy.CustomTrustStore.Add(AmazonRootCA1);
        verifyChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        // Build returns false when the chain does not lead to that root, e.g. a certificate from
        // another CA that the platform also rejected.
        return verifyChain.Build(cert);
    }

    // 임베드된 AmazonRootCA1.cer 로드
    private static X509Certificate2 LoadBundledCert()
    {
        using var s = typeof(Win7HttpClientHandler).Assembly.GetManifestResourceStream("AmazonRootCA1.cer")!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return new X509Certificate2(ms.ToArray());
    }

    private sealed class WinHttpSanitizingHandler : DelegatingHandler
    {
        public WinHttpSanitizingHandler(HttpMessageHandler inner) : base(inner) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Clears the typed flag and removes any raw Expect header before passing the request
            // on.
            request.Headers.ExpectContinue = false;
            request.Headers.Remove("Expect");
            request.Version = new System.Version(1, 1);
            return base.SendAsync(request, ct);
        }
    }
}
