/*
 * Parses one loopback callback connection for HandleConnectionAsync. It reads raw bytes up to the
 * blank line that ends the headers, then takes the first line and splits it into path and query
 * without any other HTTP parsing. It also builds the minimal responses. Request carries the open
 * TcpClient through the channel to the consumer, which must answer it once; answering writes,
 * half-closes and disposes the connection.
 */
using System;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services.Auth;

/// <summary>
/// TCP 루프백 콜백 리스너의 요청 줄 파서·응답 구성.
/// 요청 줄이 아닌 입력(CONNECT host:port·빈 줄)은 HTTP 해석 없이 거부한다.
/// </summary>
internal sealed partial class TcpLoopbackCallbackListener
{
    // ---- 요청 읽기 -----------------

    /// <summary>헤더 끝(빈 줄)까지 읽어 ASCII 로 돌려준다. 연결이 끝나거나 상한을 넘으면 null.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // The buffer is fixed at MaxHeaderBytes, so a head that has not ended within 16 KiB fills
        // it, leaves the loop and yields null.
        var buffer = new byte[MaxHeaderBytes];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            total += read;
            // The whole filled prefix is rescanned after each read because the CRLF CRLF may
            // arrive split across two reads.
            var end = IndexOfHeaderEnd(buffer, total);
            if (end >= 0)
            {
                // The returned text stops before the terminating CRLF CRLF, and any bytes after
                // it, such as a body, are dropped.
                return Encoding.ASCII.GetString(buffer, 0, end);
            }
        }

        return null;
    }

    /// <summary>CRLF CRLF 의 시작 위치, 없으면 -1.</summary>
    private static int IndexOfHeaderEnd(byte[] buffer, int length)
    {
        // The i + 3 < length bound ensures all four compared bytes have actually been read.
        for (var i = 0; i + 3 < length; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
            {
                return i;
            }
        }

        return -1;
    }

    private static string FirstLine(string head)
    {
        var newline = head.IndexOf('\n');
        // Cutting at '\n' and trimming '\r' accepts both CRLF and bare LF line endings.
        return (newline < 0 ? head : head.Substring(0, newline)).TrimEnd('\r');
    }

    // ---- 요청 줄 파싱 -----------------

    /// <summary>
    /// <c>METHOD /path?query HTTP/x</c> 형식이면 (경로, 쿼리)를, 아니면 null 을 돌려준다.
    /// </summary>
    internal static (string, string)? ParseRequestLine(string line)
    {
        // Splitting on single spaces means a doubled space creates an empty part and fails the
        // count check. For example, "GET /cb?code=x HTTP/1.1" gives ("/cb", "code=x"), while
        // "CONNECT host:443 HTTP/1.1" passes here but fails the '/' check below.
        var parts = line.Split(' ');
        if (parts.Length != 3)
        {
            return null;
        }

        if (!parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            return null;
        }

        var target = parts[1];
        if (!target.StartsWith('/'))
        {
            return null;
        }

        var queryStart = target.IndexOf('?');
        // Only the first '?' splits, and a target without one gets an empty query string.
        return queryStart >= 0
            ? (target.Substring(0, queryStart), target[(queryStart + 1)..])
            : (target, "");
    }

    // ---- 응답 구성 -----------------

    private static byte[] BuildResponse(string status, string? location)
    {
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
        if (location is not null)
        {
            sb.Append("Location: ").Append(location).Append("\r\n");
        }

        // A 204 response is sent without Content-Length, while 302 and 400 responses send
        // Content-Length: 0.
        if (!status.StartsWith("204", StringComparison.Ordinal))
        {
            sb.Append("Content-Length: 0\r\n");
        }

        sb.Append("Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    private static async Task WriteAsync(NetworkStream stream, byte[] bytes, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>채널로 넘겨지는 콜백 요청 하나 — 연결을 소유하며, 응답을 보낸 뒤 연결을 닫는다.</summary>
    private sealed class Request : IOidcCallbackRequest, IDisposable
    {
        private readonly TcpClient _client;

        public Request(TcpClient client, string path, NameValueCollection query)
        {
            _client = client;
            Path = path;
            Query = query;
        }

        public string Path { get; }

        public NameValueCollection Query { get; }

        public void RespondNoContent() => Respond(BuildResponse("204 No Content", null));

        public void RespondRedirect(string location) => Respond(BuildResponse("302 Found", location));

        private void Respond(byte[] bytes)
        {
            try
            {
                var stream = _client.GetStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                try
                {
                    // Shutting down the send side tells the browser the response is complete
                    // before the socket is disposed.
                    _client.Client.Shutdown(SocketShutdown.Send);
                }
                catch
                {
                    // 이미 끊긴 연결이면 무시한다.
                }
            }
            catch
            {
                // 응답 실패는 무시한다 — 연결은 아래에서 닫는다.
            }
            finally
            {
                // Disposing in finally closes the connection even if writing fails, so a later
                // Respond call fails inside the try and is ignored.
                Dispose();
            }
        }

        /// <summary>
        /// Close also calls this for requests still in the channel that no consumer took.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _client.Dispose();
            }
            catch
            {
                // 닫는 중 예외는 무시한다.
            }
        }
    }
}
