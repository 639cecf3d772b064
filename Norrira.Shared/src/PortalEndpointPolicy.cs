/*
 * Validates a configured portal API base URL and rebuilds it as a canonical absolute URI on the
 * fixed host. The URL must use HTTPS on the default port, carry no user info, query or fragment,
 * and have a path of /integrations/v1 or an empty or /integrations prefix of it.
 */
using System;

namespace Norrira.Shared;

/// <summary>
/// Keeps integration calls on the fixed portal API origin.
/// A stored value must never be able to point them elsewhere.
/// </summary>
public static class PortalEndpointPolicy
{
    public const string ProductionHost = "portal.example";

    public static bool TryNormalizeIntegrationBaseUrl(string? value, out Uri? baseUri, out string error)
    {
        baseUri = null;
        error = "";
        // Trailing slashes are cut before parsing, and an explicit :443 still counts as the
        // default port.
        if (!Uri.TryCreate((value ?? "").Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrWhiteSpace(uri.UserInfo)
            || !uri.Host.Equals(ProductionHost, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(uri.Query)
            || !string.IsNullOrWhiteSpace(uri.Fragment))
        {
            error = "Die Portal-API-Basis-URL muss https://portal.example verwenden.";
            return false;
        }

        var path = uri.AbsolutePath.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(path))
            path = "/integrations/v1";
        else if (path.Equals("/integrations", StringComparison.OrdinalIgnoreCase))
            path += "/v1";
        else if (!path.Equals("/integrations/v1", StringComparison.OrdinalIgnoreCase))
        {
            error = "Die Portal-API-Basis-URL muss auf /integrations/v1 zeigen.";
            return false;
        }

        baseUri = new UriBuilder(Uri.UriSchemeHttps, ProductionHost) { Path = path + "/" }.Uri;
        return true;
    }

    /// <summary>
    /// Discards the normalized URI and the error; true means the value passed every check.
    /// </summary>
    public static bool IsTrustedBaseUrl(string? value)
        => TryNormalizeIntegrationBaseUrl(value, out _, out _);
}
