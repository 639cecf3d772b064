namespace Norrira.Shared;

/// <summary>
/// Whether a mailbox folder holds received or sent mail; folders default to Incoming.
/// </summary>
public enum MailDirection
{
    Incoming,
    Outgoing
}
