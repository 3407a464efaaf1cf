using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvinia.Licensing;

public sealed record AccountEvaluation(AccountCondition Condition, AccountClaims? Claims, string Message)
{
    public bool CanUse => Condition == AccountCondition.Verified;
}

/// <summary>
/// The signed-in account of this installation: its credential is kept in the folder, verified
/// against the pinned account keys, this device and the accepted agreement, and renewed through
/// the account service.
/// </summary>
public sealed class AccountLocalSession(string folder, AccountClient client, IReadOnlyList<LicensePublicKey> keys, string device, string agreement)
{
    private const string CredentialName = "account.json";
    private static readonly AccountEvaluation NoAccount = new(AccountCondition.Missing, null, "No verified account is signed in.");
    private AccountCredential? credential;

    public AccountEvaluation Current { get; private set; } = NoAccount;

    public Task<AccountEvaluation> LoadAsync() => Task.Run(() =>
    {
        var path = CredentialPath();
        credential = File.Exists(path) ? LicenseTokens.StrictRead<AccountCredential>(File.ReadAllBytes(path)) : null;
        return Current = Evaluate(credential);
    });

    public Task<AccountChallenge> RequestCodeAsync(string email, LicenseUse use, bool accepted) =>
        client.ChallengeAsync(email, device, use, agreement, accepted);

    /// <summary>Only a credential that verifies here is kept.</summary>
    public async Task<AccountEvaluation> VerifyAsync(AccountChallenge challenge, string code, string requestId)
    {
        var received = await client.VerifyAsync(challenge, code, device, requestId).ConfigureAwait(false);
        var evaluation = Evaluate(received);
        if (evaluation.CanUse) { Save(received); Current = evaluation; }
        return evaluation;
    }

    /// <summary>
    /// Renews the credential when its proof has expired or when forced. An unavailable service
    /// keeps the saved credential; a session that the service calls invalid is dropped.
    /// </summary>
    public async Task<AccountEvaluation> RefreshAsync(bool force = false)
    {
        if (credential is null) return Current;
        Current = Evaluate(credential);
        if (!force && Current.Condition != AccountCondition.Expired) return Current;
        AccountCredential renewed;
        try
        {
            renewed = await client.RefreshAsync(credential.RefreshToken, device, AccountProtocol.NewRequestId()).ConfigureAwait(false);
        }
        catch (AccountServiceException error) when (error.Code == "invalid_session")
        {
            Delete();
            Current = new(AccountCondition.Missing, null, error.Message);
            throw;
        }
        var evaluation = Evaluate(renewed);
        if (!evaluation.CanUse) throw new InvalidDataException(evaluation.Message);
        Save(renewed);
        return Current = evaluation;
    }

    /// <summary>The service is told when it can be reached; the local sign-out happens either way.</summary>
    public async Task SignOutAsync()
    {
        if (credential is null) return;
        try { await client.LogoutAsync(credential.RefreshToken, device).ConfigureAwait(false); }
        catch (AccountServiceException) { }
        finally
        {
            Delete();
            Current = new(AccountCondition.Missing, null, "Signed out.");
        }
    }

    public async Task<string> ExportProofAsync()
    {
        await RefreshAsync().ConfigureAwait(false);
        if (!Current.CanUse || credential is null) throw new InvalidOperationException("Verify your email before exporting an account proof.");
        return credential.AccountProof;
    }

    private AccountEvaluation Evaluate(AccountCredential? value)
    {
        if (value is null) return NoAccount;
        var now = DateTimeOffset.UtcNow;
        try
        {
            var claims = AccountProtocol.Verify(value, keys, device, agreement, now);
            return new(AccountCondition.Verified, claims, "Verified account: " + claims.Email);
        }
        catch (Exception error) when (error is InvalidDataException or CryptographicException or FormatException or JsonException)
        {
            AccountClaims? signed = null;
            try { signed = LicenseTokens.Verify<AccountClaims>(value.AccountProof, keys, "ZALVINIA-ACCOUNT"); }
            catch (Exception inner) when (inner is InvalidDataException or CryptographicException or FormatException or JsonException) { }
            // A proof issued later than this clock allows means the clock was turned back.
            if (signed is not null && signed.IssuedUtc > now.AddMinutes(5))
                return new(AccountCondition.ClockRollback, null, "The clock is earlier than your last sign-in. Correct the clock before continuing.");
            if (signed is not null && signed.ExpiresUtc <= now)
                return new(AccountCondition.Expired, null, "Your sign-in proof has expired and will be renewed when the account service is reachable.");
            return new(AccountCondition.Invalid, null, error.Message);
        }
    }

    private string CredentialPath()
    {
        Directory.CreateDirectory(folder);
        StorageDirectorySafety.Check(folder);
        return Path.Combine(folder, CredentialName);
    }

    private void Save(AccountCredential value)
    {
        var path = CredentialPath();
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(value, LicenseTokens.Json));
        File.Move(path + ".tmp", path, true);
        credential = value;
    }

    private void Delete()
    {
        File.Delete(CredentialPath());
        credential = null;
    }
}
