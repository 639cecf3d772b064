/*
 * Declares the contract for a two-step password login limiter and the policy that turns a request
 * into counter keys. A caller begins an attempt with the remote IP, tenant, username and an
 * optional identity resolver. It gets a meaningful handle only when the status is Acquired, and
 * later completes that handle as failed or succeeded. CreateKeys hashes a normalized IP, plus
 * either a confirmed directory identity or a normalized tenant/username pair, into two uppercase
 * hex SHA-256 keys under one scope name.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Norrira.Shared.Security;

public enum PasswordLoginAttemptBeginStatus
{
    Acquired,
    Limited,
    Unavailable
}

public readonly record struct PasswordLoginAttemptHandle(Guid Value);
public readonly record struct PasswordLoginAttemptBeginResult(
    PasswordLoginAttemptBeginStatus Status,
    PasswordLoginAttemptHandle Handle)
{
    public static PasswordLoginAttemptBeginResult Acquired(PasswordLoginAttemptHandle handle)
        => new(PasswordLoginAttemptBeginStatus.Acquired, handle);
    /// <summary>
    /// Limited and Unavailable carry the default handle with an empty Guid, so only an Acquired
    /// result holds a usable handle.
    /// </summary>
    public static PasswordLoginAttemptBeginResult Limited()
        => new(PasswordLoginAttemptBeginStatus.Limited, default);
    public static PasswordLoginAttemptBeginResult Unavailable()
        => new(PasswordLoginAttemptBeginStatus.Unavailable, default);
}

public enum PasswordLoginAttemptCompletion { Failed, Succeeded }
public enum PasswordLoginAttemptCompletionStatus { Completed, AlreadyCompleted, Expired, Unavailable }

/// <summary>
/// A non-empty directory identifier; when present it replaces the
/// tenant/username pair as the identity counter key.
/// </summary>
public readonly record struct PasswordLoginAttemptIdentity(string CanonicalIdentity)
{
    /// <summary>
    /// Null, empty or whitespace-only identities count as unconfirmed, and CreateKeys then falls
    /// back to tenant and username.
    /// </summary>
    public bool IsConfirmed => !string.IsNullOrWhiteSpace(CanonicalIdentity);
}

public readonly record struct PasswordLoginAttemptKeys(
    string Scope,
    string IpHash,
    string IdentityHash);

public interface IPasswordLoginAttemptLimiter
{
    PasswordLoginAttemptBeginResult BeginAttempt(
        string connectionString,
        string remoteIp,
        string tenant,
        string userName,
        Func<PasswordLoginAttemptIdentity>? resolveIdentity = null);
    PasswordLoginAttemptCompletionStatus CompleteAttempt(
        string connectionString,
        PasswordLoginAttemptHandle handle,
        PasswordLoginAttemptCompletion completion);
}

public static class PasswordLoginAttemptPolicy
{
    public const string Scope = "password-login";
    public const int MaximumIpAttempts = 30;
    public const int MaximumIdentityAttempts = 8;
    public const int FailureWindowMinutes = 15;
    public const int ReservationTtlMinutes = 2;

    public static PasswordLoginAttemptKeys CreateKeys(
        string remoteIp,
        string tenant,
        string userName,
        PasswordLoginAttemptIdentity resolvedIdentity = default)
    {
        var normalizedIp = NormalizeIp(remoteIp);
        // A confirmed directory identity is a safer counter key than a
        // display domain/username pair.
        var identityMaterial = resolvedIdentity.IsConfirmed
            ? "account\n" + resolvedIdentity.CanonicalIdentity.Trim().ToUpperInvariant()
            : NormalizeTenant(tenant) + "\n" + Normalize(userName);
        // The "ip" and "identity" prefixes keep an IP string and an identity string from producing
        // the same hash.
        return new PasswordLoginAttemptKeys(
            Scope,
            Hash("ip\n" + normalizedIp),
            Hash("identity\n" + identityMaterial));
    }

    private static string Normalize(string value) => (value ?? "").Trim().ToUpperInvariant();

    // Supporting dual-stack listeners and IPv4-mapped callers must not split
    // one device across two independent limiter buckets.
    private static string NormalizeIp(string value)
    {
        var trimmed = (value ?? "").Trim();
        // Unparseable text is still used, trimmed and uppercased, so it keys a bucket of its own.
        if (!IPAddress.TryParse(trimmed, out var address))
            return Normalize(trimmed);
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return address.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// One canonical spelling for every account path. Hyphens, underscores and
    /// repeated separators are "-" so display names such as "demo-tenant",
    /// "demo_tenant" and "demo  tenant" cannot split one account's history.
    /// </summary>
    public static string NormalizeTenant(string value)
    {
        var normalized = new StringBuilder();
        var pendingSeparator = false;
        foreach (var character in (value ?? "").Trim().ToUpperInvariant())
        {
            if ((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9'))
            {
                if (pendingSeparator && normalized.Length > 0)
                    normalized.Append('-');
                normalized.Append(character);
                pendingSeparator = false;
            }
            else
            {
                // After uppercasing, any character outside A-Z and 0-9 only marks a pending
                // separator, and only once output exists, so leading separators vanish and
                // trailing ones are never written. For example, " _demo__tenant_ " becomes
                // "DEMO-TENANT".
                pendingSeparator = normalized.Length > 0;
            }
        }

        return normalized.ToString();
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, unlike the lowercase mailbox folder hashes.
    /// </summary>
    private static string Hash(string value)
        => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
}
