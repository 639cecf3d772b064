namespace Norrira.Win.Monitor.Updates;

/// <summary>
/// The steps of an update run, in the order UpdateProgressDialog shows them.
/// </summary>
internal enum MonitorUpdateStage
{
    Downloading,
    Verifying,
    StartingInstaller
}
