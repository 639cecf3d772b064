/*
 * Tests the shared library's token check, mailbox folder scope keys, portal URL policy and
 * login-attempt keys. Jwt builds token texts with a chosen payload, so Token's expiry handling can
 * be checked without a signing key. The other tests call the static policies directly with pairs
 * of inputs and assert which ones must give equal results and which must differ.
 */
using System;
using System.Text;
using Norrira.Shared;
using Norrira.Shared.Security;
using Xunit;

namespace Norrira.Tests;

public class SharedTests
{
    /// <summary>
    /// A JWT-shaped text with the given payload; the signature part is not read by Token.
    /// </summary>
    internal static string Jwt(string payloadJson)
    {
        // Base64url form: the padding is removed and '+' and '/' become '-' and '_', as JWT parts
        // require.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header and the third part are fixed; only the payload changes between tests.
        return Part("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Part(payloadJson) + ".c2lnbmF0dXJl";
    }

    /// <summary>
    /// exp is whole seconds since the Unix epoch; a five-minute lifetime puts it 300 seconds after
    /// now, and minus five minutes puts it 300 seconds before.
    /// </summary>
    internal static string JwtExpiringIn(TimeSpan lifetime)
        => Jwt("{\"sub\":\"anna\",\"exp\":" + (long)(DateTime.UtcNow + lifetime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + "}");

    [Fact]
    public void TokenIsOkOnlyBeforeItsExpiry()
    {
        Assert.True(new Token(JwtExpiringIn(TimeSpan.FromMinutes(5))).IsTokenOk);
        Assert.False(new Token(JwtExpiringIn(TimeSpan.FromMinutes(-5))).IsTokenOk);
        // A payload without exp, text that is not three dot-separated parts, and a token still
        // wrapped in quotes are all refused.
        Assert.False(new Token(Jwt("{\"sub\":\"anna\"}")).IsTokenOk);
        Assert.False(new Token("kein-token").IsTokenOk);
        Assert.False(new Token("\"a.b.c\"").IsTokenOk);
    }

    [Fact]
    public void MailboxFolderScopeNormalizesAndSeparatesProviders()
    {
        // Provider and tenant are trimmed and lower-cased, and for graph the third argument plays
        // no part, so "ignored" below still gives the same scope.
        var scope = MailboxFolderScope.Create(" Graph ", " Tenant-A ", null);
        Assert.Equal(scope, MailboxFolderScope.Create("graph", "tenant-a", "ignored"));
        // The scope is 64 lowercase hex digits, so 32 bytes.
        Assert.Matches("^[0-9a-f]{64}$", scope);
        // With ews the third argument counts instead of the tenant, so the same text in the other
        // place gives a different scope.
        Assert.NotEqual(scope, MailboxFolderScope.Create("ews", null, "tenant-a"));
        // Folder ids are hashed as given, with no case folding.
        Assert.NotEqual(MailboxFolderScope.FolderIdHash("AbC"), MailboxFolderScope.FolderIdHash("abc"));
        Assert.Equal(MailDirection.Incoming, new MailboxFolderSelectionInput().Direction);
    }

    [Fact]
    public void MailboxFolderScopeRefusesOtherProvidersAndBlankValues()
    {
        // A provider other than the two accepted ones, such as imap, throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => MailboxFolderScope.Create("imap", "t", "e"));
        Assert.Throws<ArgumentException>(() => MailboxFolderScope.NormalizeMailboxAddress(" "));
        Assert.Throws<ArgumentException>(() => MailboxFolderScope.FolderIdHash(""));
        // Mailbox addresses are trimmed and lower-cased; a blank one throws.
        Assert.Equal("anna@example.org", MailboxFolderScope.NormalizeMailboxAddress(" Anna@Example.org "));
    }

    [Fact]
    public void PortalEndpointPolicyAcceptsTheThreePathShapes()
    {
        // A bare origin, /integrations/ and /integrations/v1, in any case, all normalise to one
        // base ending in a slash. The comparison lowercases it, so the exact casing of the result
        // is not checked.
        foreach (var value in new[] { "https://portal.example", "https://PORTAL.example/integrations/", "https://portal.example/Integrations/V1" })
        {
            Assert.True(PortalEndpointPolicy.TryNormalizeIntegrationBaseUrl(value, out var uri, out var error), value);
            Assert.Equal("https://portal.example/integrations/v1/", uri!.ToString().ToLowerInvariant());
            Assert.Equal("", error);
        }
    }

    [Fact]
    public void PortalEndpointPolicyRefusesEachOtherShapeWithItsMessage()
    {
        const string originError = "Die Portal-API-Basis-URL muss https://portal.example verwenden.";
        // A wrong scheme, host or port, user info, a query or text that is not a URL each fail
        // with the origin message and a null uri.
        foreach (var value in new[] { "http://portal.example", "https://evil.example", "https://portal.example:8443", "https://user:pw@portal.example", "https://portal.example/integrations?x=1", "kein url" })
        {
            Assert.False(PortalEndpointPolicy.TryNormalizeIntegrationBaseUrl(value, out var uri, out var error), value);
            Assert.Null(uri);
            Assert.Equal(originError, error);
        }

        // The right origin with another path fails with the separate path message.
        Assert.False(PortalEndpointPolicy.TryNormalizeIntegrationBaseUrl("https://portal.example/api", out _, out var pathError));
        Assert.Equal("Die Portal-API-Basis-URL muss auf /integrations/v1 zeigen.", pathError);
        Assert.False(PortalEndpointPolicy.IsTrustedBaseUrl(null));
    }

    [Fact]
    public void PasswordLoginAttemptKeysJoinMappedAddressesAndConfirmedIdentities()
    {
        // An IPv4-mapped IPv6 address gives the same keys as the plain IPv4 address, and tenant
        // and user name differ here only in case and spaces.
        var mapped = PasswordLoginAttemptPolicy.CreateKeys("::ffff:10.1.2.3", "demo", "anna");
        var plain = PasswordLoginAttemptPolicy.CreateKeys(" 10.1.2.3 ", "DEMO", " Anna ");
        Assert.Equal(plain, mapped);
        // Unlike MailboxFolderScope, these hashes are 64 uppercase hex digits.
        Assert.Matches("^[0-9A-F]{64}$", plain.IpHash);
        Assert.Equal(PasswordLoginAttemptPolicy.Scope, plain.Scope);

        // With a confirmed identity, the identity hash follows the identity (trimmed,
        // case-insensitive) and not the tenant or user name, and it differs from the hash made
        // without one.
        var confirmedA = PasswordLoginAttemptPolicy.CreateKeys("10.1.2.3", "demo", "anna", new PasswordLoginAttemptIdentity("S-1-5-21"));
        var confirmedB = PasswordLoginAttemptPolicy.CreateKeys("10.1.2.3", "other", "bernd", new PasswordLoginAttemptIdentity(" s-1-5-21 "));
        Assert.Equal(confirmedA.IdentityHash, confirmedB.IdentityHash);
        Assert.NotEqual(plain.IdentityHash, confirmedA.IdentityHash);
    }

    [Fact]
    public void NormalizeTenantFoldsSeparators()
    {
        // Tenants are uppercased, runs of spaces, underscores and hyphens become one hyphen, and
        // separators at either end are dropped, so "-_ " gives "". In the last case the ß is
        // treated as a separator, giving A-B.
        Assert.Equal("DEMO-TENANT", PasswordLoginAttemptPolicy.NormalizeTenant(" _demo__tenant- "));
        Assert.Equal(PasswordLoginAttemptPolicy.NormalizeTenant("demo-tenant"), PasswordLoginAttemptPolicy.NormalizeTenant("Demo  Tenant"));
        Assert.Equal("", PasswordLoginAttemptPolicy.NormalizeTenant("-_ "));
        Assert.Equal("A-B", PasswordLoginAttemptPolicy.NormalizeTenant("aßb"));
    }
}
