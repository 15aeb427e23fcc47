/*
 * Creates a PKCE pair: a verifier from 32 random bytes in base64url (43 characters) and an S256
 * challenge, the base64url SHA-256 of the verifier's ASCII bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace welretec.Services.Auth;

public static class Pkce
{
    /// <summary>Returns (codeVerifier, codeChallenge)</summary>
    public static (string verifier, string challenge) Generate()
    {
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form by swapping '+' and '/' and dropping '='
    /// padding.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
}
