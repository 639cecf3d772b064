/*
 * Chooses the address used to open a download in the browser. It returns the release's URI if that
 * passes IsSafeBrowserUri, otherwise the configured string parsed as an absolute URI if it passes,
 * and otherwise throws InvalidOperationException. The check accepts only absolute HTTPS URIs with
 * no user info.
 */
namespace Norrira.Win.Monitor.Updates;

internal static class MonitorUpdateBrowserHelp
{
    public static Uri Resolve(Uri? releaseBrowserUri, string configuredBrowserUrl)
    {
        if (IsSafeBrowserUri(releaseBrowserUri))
        {
            return releaseBrowserUri!;
        }

        if (Uri.TryCreate(configuredBrowserUrl, UriKind.Absolute, out var configuredUri) &&
            IsSafeBrowserUri(configuredUri))
        {
            return configuredUri;
        }

        throw new InvalidOperationException(
            "Für die Browser-Fehlerhilfe ist keine gültige HTTPS-Downloadadresse verfügbar.");
    }

    private static bool IsSafeBrowserUri(Uri? uri) =>
        uri is not null &&
        uri.IsAbsoluteUri &&
        string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
        string.IsNullOrEmpty(uri.UserInfo);
}
