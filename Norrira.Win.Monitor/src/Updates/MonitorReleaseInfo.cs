/*
 * Record of one release's version, installer URI, hash, size and browser link.
 */
namespace Norrira.Win.Monitor.Updates;

internal sealed record MonitorReleaseInfo(
    string Version,
    Uri InstallerUri,
    string Sha256,
    long SizeBytes,
    Uri? BrowserDownloadUri);
