/*
 * Derives stable hex SHA-256 keys for mailbox folder data. Create hashes a provider-specific scope
 * string built from a trimmed, lowercased tenant id or endpoint, while FolderIdHash hashes a
 * folder id exactly as given. The two item classes only carry folder fields, and their direction
 * defaults to incoming.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Norrira.Shared;

public sealed class MailboxFolderCatalogItem
{
    public string FolderId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public string? ParentFolderId { get; init; }
    public bool IsStandardFolder { get; init; }
    public MailDirection DefaultDirection { get; init; } = MailDirection.Incoming;
}

public sealed class MailboxFolderSelectionInput
{
    public string FolderId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string FolderPath { get; init; } = "";
    public bool IsStandardFolder { get; init; }
    public MailDirection Direction { get; init; } = MailDirection.Incoming;
}

public static class MailboxFolderScope
{
    public static string NormalizeMailboxAddress(string mailboxAddress)
    {
        if (string.IsNullOrWhiteSpace(mailboxAddress))
            throw new ArgumentException("A mailbox address is required.", nameof(mailboxAddress));
        return mailboxAddress.Trim().ToLowerInvariant();
    }

    public static string Create(string provider, string? graphTenantId, string? ewsEndpoint)
    {
        // Only "graph" and "ews" are accepted, in any case and with surrounding spaces ignored; a
        // null provider becomes "" and throws. The "v1|provider|" prefix keeps identical tenant
        // and endpoint text from hashing alike. For example, provider " Graph " with tenant "ABC"
        // hashes "v1|graph|abc".
        var material = (provider ?? "").Trim().ToLowerInvariant() switch
        {
            "graph" => "v1|graph|" + Normalize(graphTenantId),
            "ews" => "v1|ews|" + Normalize(ewsEndpoint),
            _ => throw new ArgumentOutOfRangeException(nameof(provider), "Unsupported mailbox folder provider."),
        };
        return ToSha256(material);
    }

    public static string FolderIdHash(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
            throw new ArgumentException("A mailbox folder id is required.", nameof(folderId));
        // Unlike Create, there is no trimming or case folding, so ids that differ only in case
        // give different hashes.
        return ToSha256(folderId);
    }

    private static string Normalize(string? value) => (value ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string ToSha256(string value)
        => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
}
