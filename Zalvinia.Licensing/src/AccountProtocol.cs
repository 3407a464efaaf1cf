/*
 * Defines the signed account proof, the stored credential that carries it, and the checks that
 * decide whether a signed-in account may use an already evaluated license. Verify first checks the
 * credential's refresh token and refresh expiry, then verifies the proof against the supplied
 * keys. It then runs AccountClaims.Validate against the device and agreement, and finally ties the
 * proof's session to the refresh token's prefix. Gate takes the evaluated license and the verified
 * claims, or null, and downgrades the result when the account is missing or expired, commercial on
 * a personal-free license, or not the account linked to an active license.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;

/// <summary>
/// Disallowing unmapped members makes deserialization fail when the JSON carries any property this
/// record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AccountClaims(
    int Version,
    string Audience,
    Guid AccountId,
    string Email,
    string Device,
    LicenseUse IntendedUse,
    string AgreementVersion,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    string SessionId)
{
    /// <summary>
    /// Throws instead of returning a flag, and never compares ExpiresUtc with now; Verify and Gate
    /// make that expiry check themselves.
    /// </summary>
    public void Validate(string device, string agreement, DateTimeOffset now)
    {
        // Email must already be in normalized form, but NormalizeEmail throws FormatException on
        // malformed input rather than returning a different value. The proof's lifetime must be
        // positive and at most one day, and its issue time may be up to five minutes after now.
        // For example, issued 10:00 with expiry 10:00 the next day passes, while an expiry of
        // 10:01 fails.
        if (Version is not 1 ||
            Audience != "Zalvinia" ||
            AccountId == Guid.Empty ||
            AccountProtocol.NormalizeEmail(Email) != Email ||
            Device != device ||
            !LicenseTokens.IsHash(Device) ||
            IntendedUse is not (LicenseUse.PersonalNonCommercial or LicenseUse.Commercial) ||
            AgreementVersion != agreement ||
            IssuedUtc.Offset != TimeSpan.Zero ||
            ExpiresUtc.Offset != TimeSpan.Zero ||
            ExpiresUtc <= IssuedUtc ||
            ExpiresUtc - IssuedUtc > TimeSpan.FromDays(1.0) ||
            IssuedUtc > now.AddMinutes(5) ||
            !AccountProtocol.IsOpaque(SessionId))
        {
            throw new InvalidDataException("The verified account proof does not match this application, device or agreement.");
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AccountCredential(
    string AccountProof,
    string RefreshToken,
    DateTimeOffset RefreshExpiresUtc,
    bool CommercialEntitlementsGranted)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so the proof and
    /// refresh token stay out of interpolated or logged text.
    /// </summary>
    public override string ToString() => "Protected account credential";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AccountChallenge(string ChallengeId, DateTimeOffset ExpiresUtc, string Message);

public sealed class AccountServiceException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}

public static class AccountProtocol
{
    public static Uri Service { get; } = new("https://velvalix.com/apps/windows/zalvinia-account/v1/");

    /// <summary>
    /// Returns an empty list, not an exception, when the embedded resource is absent or
    /// deserializes to null.
    /// </summary>
    public static IReadOnlyList<LicensePublicKey> PinnedKeys()
    {
        using var stream = typeof(AccountProtocol).Assembly.GetManifestResourceStream("Zalvinia.AccountPublicKeys.json");
        return stream is null ? [] : JsonSerializer.Deserialize<LicensePublicKey[]>(stream, LicenseTokens.Json) ?? [];
    }

    public static string NormalizeEmail(string value)
    {
        // Only printable ASCII from '!' to '~' passes, so spaces, control characters and non-ASCII
        // letters fail before any parsing.
        if (value is null || value.Length > 254 || value.Any(c => c is < '!' or > '~'))
        {
            throw new FormatException("Enter an email address using ordinary letters or a punycode domain.");
        }
        var normalized = value.ToLowerInvariant();
        // Requiring the parsed address to equal the input rejects display-name forms and anything
        // MailAddress would rewrite, and the index checks demand exactly one '@'.
        if (!MailAddress.TryCreate(normalized, out var parsed) ||
            parsed.Address != normalized ||
            !normalized.Contains('@') ||
            normalized.IndexOf('@') != normalized.LastIndexOf('@'))
        {
            throw new FormatException("Enter a single email address, without a display name.");
        }
        return normalized;
    }

    /// <summary>
    /// Unpadded base64url of 32 bytes is exactly 43 characters, so appending one '=' restores
    /// standard padded base64. The round trip rejects a last character with nonzero unused bits,
    /// leaving each 32-byte value one accepted spelling.
    /// </summary>
    public static bool IsOpaque(string? value) =>
        value is { Length: 43 } && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
        Convert.TryFromBase64String(value.Replace('-', '+').Replace('_', '/') + "=", new byte[32], out var written) && written == 32 &&
        Convert.ToBase64String(Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "="))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') == value;

    /// <summary>
    /// Two opaque values joined by a dot: 43 + 1 + 43 = 87 characters.
    /// </summary>
    public static bool IsRefresh(string? value) =>
        value is { Length: 87 } && value[43] == '.' && IsOpaque(value[..43]) && IsOpaque(value[44..]);

    /// <summary>
    /// 32 random bytes encode to 43 unpadded base64url characters, the same shape IsOpaque accepts.
    /// </summary>
    public static string NewRequestId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static AccountClaims Verify(
        AccountCredential credential,
        IReadOnlyList<LicensePublicKey> keys,
        string device,
        string agreement,
        DateTimeOffset now)
    {
        // A credential claiming commercial entitlements is rejected outright. The refresh expiry
        // must be UTC, in the future, and no more than 367 days ahead.
        if (credential is null || credential.CommercialEntitlementsGranted ||
            !IsRefresh(credential.RefreshToken) ||
            credential.RefreshExpiresUtc.Offset != TimeSpan.Zero ||
            credential.RefreshExpiresUtc <= now ||
            credential.RefreshExpiresUtc > now.AddDays(367))
        {
            throw new InvalidDataException("The account response contains invalid sign-in information.");
        }
        // Claims are only validated after the proof has been checked against the supplied keys.
        var account = LicenseTokens.Verify<AccountClaims>(credential.AccountProof, keys, "ZALVINIA-ACCOUNT");
        account.Validate(device, agreement, now);
        // The session id must be the refresh token's first half, so a proof and a refresh token
        // from different sessions cannot be combined.
        if (account.ExpiresUtc <= now || !credential.RefreshToken.StartsWith(account.SessionId + ".", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The sign-in proof has expired or belongs to another session.");
        }
        return account;
    }

    public static LicenseEvaluation Gate(LicenseEvaluation license, AccountClaims? account, DateTimeOffset now)
    {
        // Checks run in order and the first match wins; only expiry is rechecked here, so the
        // account is expected to come from Verify.
        if (account is null || account.ExpiresUtc <= now)
        {
            return new LicenseEvaluation(LicenseCondition.Unverified, license.Claims,
                "Sign in with your verified Zalvinia account to continue. Saved-data review and recovery remain available.", null);
        }
        // Personal Free is never enough for commercial use.
        if (account.IntendedUse == LicenseUse.Commercial && license.Condition == LicenseCondition.PersonalFree)
        {
            return new LicenseEvaluation(LicenseCondition.Invalid, license.Claims,
                "Commercial or organizational use requires an active commercial trial, annual subscription or perpetual license.", null);
        }
        // An active license with no linked account, or one linked to another account, becomes
        // Unverified, and the message tells the two cases apart.
        if (license.Condition == LicenseCondition.Active &&
            (license.AccountId is null || license.AccountId != account.AccountId))
        {
            return new LicenseEvaluation(LicenseCondition.Unverified, license.Claims, license.AccountId is null
                ? "Link this commercial license to your verified account through the publisher. Existing license periods and saved-data access are preserved."
                : "This commercial license is linked to a different registered account. Sign in with that account or contact the publisher.", null);
        }
        return license;
    }
}
