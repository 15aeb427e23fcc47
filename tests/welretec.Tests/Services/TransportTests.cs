/*
 * Tests the certificate chain check with certificates that BouncyCastle builds in memory. Also
 * tests the WebSocket and STOMP clients against a loopback server that runs a per-test handler for
 * each connection. Large Korean payloads make the clients join a message that arrives in several
 * frames or receives before decoding it.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using welretec.Services.Tls;
using welretec.Services.WebSocket;

namespace welretec.Tests.Services;

/// <summary>The server certificate check and the WebSocket clients, against sockets of the test's own on 127.0.0.1.</summary>
public class TransportTests
{
    /// <summary>
    /// '가' is three bytes in UTF-8, so this string is 9,000 bytes, more than fits in a single small
    /// frame.
    /// </summary>
    private static readonly string Korean = new('가', 3000);

    private static AsymmetricCipherKeyPair NewKey()
    {
        var gen = new ECKeyPairGenerator();
        // Makes a 256-bit EC key pair from a fresh SecureRandom, so each call gives an independent
        // key.
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 256));
        return gen.GenerateKeyPair();
    }

    private static X509Certificate Issue(string subject, AsymmetricKeyParameter key, string issuer, AsymmetricKeyParameter issuerKey, bool ca)
    {
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.ValueOf(Random.Shared.Next(1, int.MaxValue)));
        gen.SetIssuerDN(new X509Name("CN=" + issuer));
        gen.SetSubjectDN(new X509Name("CN=" + subject));
        // Validity runs from a day before now to a day after, so dates cannot make the chain check
        // fail.
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
        gen.SetPublicKey(key);
        // Only CA certificates get a critical BasicConstraints extension with cA set; leaves carry
        // no BasicConstraints at all.
        if (ca) gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        // Signed with the issuer's private key, so only the certificate holding that key's public
        // half can verify it.
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", issuerKey));
    }

    [Fact]
    public void A_chain_is_trusted_only_through_CA_certificates()
    {
        AsymmetricCipherKeyPair root = NewKey(), middle = NewKey(), shop = NewKey(), forged = NewKey();
        var rootCert = Issue("root", root.Public, "root", root.Private, ca: true);
        var caCert = Issue("middle", middle.Public, "root", root.Private, ca: true);
        // Signed by the root but without the CA flag, so its signatures can verify but it must not
        // be accepted as an issuer.
        var shopCert = Issue("shop.example", shop.Public, "root", root.Private, ca: false);

        var leafUnderCa = Issue("api.example", forged.Public, "middle", middle.Private, ca: false);
        var leafUnderShop = Issue("api.example", forged.Public, "shop.example", shop.Private, ca: false);

        // The leaf under the CA intermediate chains up to the root and is accepted.
        Assert.True(RawHttpsClient.VerifyChainAgainstRoots([leafUnderCa, caCert], [rootCert]));
        // Same forged key and subject, but signed by the non-CA shop certificate: the signatures
        // verify, yet the chain is refused.
        Assert.False(RawHttpsClient.VerifyChainAgainstRoots([leafUnderShop, shopCert], [rootCert]));
    }

    /// <summary>A WebSocket endpoint on 127.0.0.1 that runs <paramref name="serve"/> for each connection.</summary>
    private static async Task<WebApplication> ServeAsync(Func<WebSocket, Task> serve)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.UseWebSockets();
        // Each request to /ws is upgraded and handed to the handler, and the connection lasts
        // until the handler's task ends.
        app.Map("/ws", async (HttpContext ctx) => await serve(await ctx.WebSockets.AcceptWebSocketAsync()));
        await app.StartAsync();
        return app;
    }

    private static async Task<string> ReceiveWholeAsync(WebSocket ws)
    {
        // Uses 64 KiB per receive and appends each piece until EndOfMessage, so a message sent in
        // several frames is rebuilt whole.
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // A close frame gives an empty string, and handlers call this last to keep the socket open
        // until the client sends or closes.
        return result.MessageType == WebSocketMessageType.Close ? "" : Encoding.UTF8.GetString(message.ToArray());
    }

    [Fact]
    public async Task A_message_sent_in_fragments_is_received_whole()
    {
        await using var app = await ServeAsync(async ws =>
        {
            var bytes = Encoding.UTF8.GetBytes("{\"title\":\"" + Korean + "\"}");
            // The first frame is 100 bytes with EndOfMessage false and the rest follows as a
            // second frame, so the client must join frames before decoding.
            await ws.SendAsync(bytes.AsMemory(0, 100), WebSocketMessageType.Text, false, CancellationToken.None);
            await ws.SendAsync(bytes.AsMemory(100), WebSocketMessageType.Text, true, CancellationToken.None);
            // Waits for the client's next message or close, so the server does not end the
            // connection before the client has read.
            await ReceiveWholeAsync(ws);
        });
        using var client = new RawWebSocketClient();
        await client.ConnectAsync(new Uri(app.Urls.First().Replace("http", "ws") + "/ws"));

        Assert.Equal("{\"title\":\"" + Korean + "\"}", await client.ReceiveTextAsync());
    }

    [Fact]
    public async Task A_stomp_message_keeps_characters_split_between_receives()
    {
        await using var app = await ServeAsync(async ws =>
        {
            // The first client frame is the STOMP CONNECT; no CONNECTED reply is sent, and the
            // test needs only the MESSAGE that follows.
            await ReceiveWholeAsync(ws); // CONNECT
            // A STOMP frame is a command, headers, a blank line, then a body ended by NUL; here
            // the body is the 9,000-byte Korean text.
            await ws.SendAsync(Encoding.UTF8.GetBytes($"MESSAGE\nsubscription:sub-1\ndestination:/topic/a\n\n{Korean}\0"),
                WebSocketMessageType.Text, true, CancellationToken.None);
            await ReceiveWholeAsync(ws);
        });
        using var client = new StompClient();
        var bodies = new ConcurrentQueue<string>();
        client.OnMessage += (_, _, body) => bodies.Enqueue(body);

        await client.ConnectAsync(app.Urls.First().Replace("http", "ws") + "/ws");

        await welretec.Tests.Orders.OrderStand.Until(() => !bodies.IsEmpty, "the MESSAGE");
        // Exactly one body equal to the whole text shows the receives were joined before decoding,
        // with no character broken.
        Assert.Equal(Korean, Assert.Single(bodies));
    }
}
