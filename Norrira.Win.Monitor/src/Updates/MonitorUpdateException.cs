/*
 * Update-specific IOException that carries nothing but its message.
 */
namespace Norrira.Win.Monitor.Updates;

internal sealed class MonitorUpdateException(string message) : IOException(message)
{
}
