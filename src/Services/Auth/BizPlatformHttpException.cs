using System;

namespace welretec.Services.Auth;

/// <summary>
/// BizPlatform 요청이 2xx 가 아닌 HTTP 상태로 거부된 경우.
/// </summary>
public class BizPlatformHttpException : Exception
{
    public int StatusCode { get; }

    public BizPlatformHttpException(string message, int statusCode) : base(message)
    {
        // Classified as kind http with this status and no error code.
        StatusCode = statusCode;
    }
}
