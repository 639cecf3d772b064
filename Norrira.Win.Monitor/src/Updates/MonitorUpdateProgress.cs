/*
 * Reports the update stage together with downloaded and total byte counts.
 */
namespace Norrira.Win.Monitor.Updates;

internal sealed record MonitorUpdateProgress(
    MonitorUpdateStage Stage,
    long DownloadedBytes,
    long TotalBytes);
