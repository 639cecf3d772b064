/*
 * Groups the paths of a downloaded installer, its directory and its setup log with an open
 * FileStream it takes ownership of. Disposing this object disposes that stream, so the stream
 * stays open exactly as long as the object lives.
 */
namespace Norrira.Win.Monitor.Updates;

internal sealed class DownloadedMonitorInstaller : IDisposable
{
    private readonly FileStream _verificationLock;

    public DownloadedMonitorInstaller(
        string directoryPath,
        string installerPath,
        string setupLogPath,
        FileStream verificationLock)
    {
        DirectoryPath = directoryPath;
        InstallerPath = installerPath;
        SetupLogPath = setupLogPath;
        _verificationLock = verificationLock;
    }

    public string DirectoryPath { get; }
    public string InstallerPath { get; }
    public string SetupLogPath { get; }

    public void Dispose() => _verificationLock.Dispose();
}
