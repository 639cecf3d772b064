using System;
using System.Text;
using System.Text.Json;

namespace Norrira.Shared;

/// <summary>
/// The web API's authorize answer: a JWT whose payload carries its expiry as "exp" in seconds
/// since 1970 (UTC). The signature is not checked, because the client holds no key; the token is
/// only read for its expiry.
/// </summary>
public sealed class Token
{
    private readonly DateTime? _expiresUtc;

    public Token(string tokenString)
    {
        _expiresUtc = ReadExpiry(tokenString);
    }

    /// <summary>
    /// True while the expiry lies in the future; false for text that is no JWT or has no exp.
    /// </summary>
    public bool IsTokenOk => _expiresUtc.HasValue && _expiresUtc.Value > DateTime.UtcNow;

    private static DateTime? ReadExpiry(string tokenString)
    {
        try
        {
            var parts = (tokenString ?? "").Split('.');
            if (parts.Length != 3)
                return null;

            // The payload is base64url without padding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if (!document.RootElement.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var seconds))
                return null;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
