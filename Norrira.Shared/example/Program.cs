// Example for Norrira.Shared: mailbox scope, portal URL policy, login-attempt keys and a token.
using System;
using Norrira.Shared;
using Norrira.Shared.Security;

// Seven arguments are required and the token is the only optional one; a shorter call prints the
// usage and exits with code 1.
if (args.Length < 7)
{
    Console.WriteLine("Aufruf: Norrira.Shared.Example.exe <graph|ews> <tenant-oder-endpunkt> <ordner-id> <portal-url> <ip> <tenant> <benutzer> [token]");
    return 1;
}

Console.WriteLine($"Scope:         {MailboxFolderScope.Create(args[0], args[1], args[1])}");
Console.WriteLine($"FolderIdHash:  {MailboxFolderScope.FolderIdHash(args[2])}");
Console.WriteLine(PortalEndpointPolicy.TryNormalizeIntegrationBaseUrl(args[3], out var baseUri, out var error)
    ? $"Portal-URL:    {baseUri}"
    : $"Portal-URL abgelehnt: {error}");
var keys = PasswordLoginAttemptPolicy.CreateKeys(args[4], args[5], args[6]);
Console.WriteLine($"IpHash:        {keys.IpHash}");
Console.WriteLine($"IdentityHash:  {keys.IdentityHash}");
// Prints False for text that is not a three-part JWT, has no numeric exp, or whose exp has passed.
if (args.Length > 7)
    Console.WriteLine($"Token gültig:  {new Token(args[7]).IsTokenOk}");
return 0;
