using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalvinia.Licensing;

/// <summary>
/// This installation's licence state: its device hash, the accepted agreement and intended use,
/// the imported activation and revocations, and the highest time and each family's highest revision seen.
/// </summary>
public sealed class LicenseLocalStore
{
    private const string StateName = "license.json";
    private sealed record InstallMarker(int Version, string Device);
    private sealed record State(LicenseUse Use, string? Agreement, DateTimeOffset? HighestUtc, Dictionary<Guid, int> HighestRevisions, string? Activation, string? Revocations);

    private readonly IReadOnlyList<LicensePublicKey> issuerKeys;
    private readonly string folder;
    private readonly string statePath;

    public LicenseLocalStore(IReadOnlyList<LicensePublicKey> issuerKeys, string folder)
    {
        this.issuerKeys = issuerKeys;
        this.folder = Path.GetFullPath(folder);
        statePath = Path.Combine(this.folder, StateName);
        Directory.CreateDirectory(this.folder);
        using (ExclusiveFileLock.Acquire(Path.Combine(this.folder, InstalledApplicationLease.LockName), TimeSpan.FromSeconds(10)))
        {
            var marker = Path.Combine(this.folder, InstalledApplicationLease.MarkerName);
            if (File.Exists(marker))
            {
                Device = LicenseTokens.StrictRead<InstallMarker>(File.ReadAllBytes(marker)).Device;
                if (!LicenseTokens.IsHash(Device)) throw new InvalidDataException("The installation marker is damaged.");
            }
            else
            {
                Device = LicenseTokens.Hash(RandomNumberGenerator.GetBytes(32));
                File.WriteAllBytes(marker, JsonSerializer.SerializeToUtf8Bytes(new InstallMarker(1, Device), LicenseTokens.Json));
            }
        }
    }

    /// <summary>The licence issuer's keys, embedded by the publisher's build; none otherwise.</summary>
    public static IReadOnlyList<LicensePublicKey> PinnedKeys()
    {
        using var stream = typeof(LicenseLocalStore).Assembly.GetManifestResourceStream("Zalvinia.LicenseIssuerKeys.json");
        return stream is null ? [] : JsonSerializer.Deserialize<LicensePublicKey[]>(stream, LicenseTokens.Json) ?? [];
    }

    public string Device { get; }

    public void Accept(LicenseUse use) => Write(Read() with { Use = use, Agreement = LegalDocuments.AgreementDigest });

    public LicenseEvaluation Evaluate()
    {
        var state = Read();
        var now = DateTimeOffset.UtcNow;
        LicenseClaims? claims = null; Guid? accountId = null;
        if (state.Activation is not null)
        {
            try { (claims, accountId) = Verify(state.Activation, now); }
            catch (Exception error) when (error is InvalidDataException or CryptographicException or FormatException or JsonException)
            { return new(LicenseCondition.Invalid, null, error.Message); }
        }
        HashSet<Guid> revoked = state.Revocations is null ? [] : [.. ReadRevocations(state.Revocations).Families];
        var evaluation = LicensePolicy.Evaluate(claims, state.Use, state.Agreement == LegalDocuments.AgreementDigest, Device, now,
            state.HighestUtc, claims is null ? 0 : state.HighestRevisions.GetValueOrDefault(claims.Family), revoked);
        if (state.HighestUtc is null || now > state.HighestUtc) Write(state with { HighestUtc = now });
        return evaluation with { AccountId = accountId };
    }

    public LicenseRequest Request(string holder, string accountProof)
    {
        var request = new LicenseRequest(2, ProductIdentity.Name, Device, holder.Trim(), DateTimeOffset.UtcNow, accountProof);
        request.Validate();
        return request;
    }

    /// <summary>Keeps an activation, or a bare signed licence, that verifies and belongs to this device.</summary>
    public void ImportActivation(string content)
    {
        var token = content.Trim();
        var (claims, _) = Verify(token, DateTimeOffset.UtcNow);
        var state = Read();
        state.HighestRevisions[claims.Family] = Math.Max(state.HighestRevisions.GetValueOrDefault(claims.Family), claims.Revision);
        Write(state with { Activation = token });
    }

    /// <summary>Keeps a signed revocation list that is newer than the one already kept.</summary>
    public void ImportRevocations(string content)
    {
        var token = content.Trim();
        var list = ReadRevocations(token);
        var state = Read();
        if (state.Revocations is not null && list.Sequence <= ReadRevocations(state.Revocations).Sequence)
            throw new InvalidDataException("This revocation list is not newer than the one already imported.");
        Write(state with { Revocations = token });
    }

    /// <summary>Reads an account-linked activation JSON, or a bare licence token that links no account.</summary>
    private (LicenseClaims Claims, Guid? AccountId) Verify(string content, DateTimeOffset now)
    {
        var activation = content.StartsWith('{') ? LicenseTokens.StrictRead<LicenseActivation>(Encoding.UTF8.GetBytes(content)) : null;
        activation?.Validate();
        var claims = LicenseTokens.Verify<LicenseClaims>(activation?.License ?? content, issuerKeys, "ZALVINIA-LICENSE");
        claims.Validate();
        if (claims.Device != Device) throw new InvalidDataException("This activation belongs to another device.");
        return (claims, activation is null ? null : LicenseAccountLink.Verify(activation.AccountLink, issuerKeys, claims, now).AccountId);
    }

    private LicenseRevocations ReadRevocations(string token)
    {
        var list = LicenseTokens.Verify<LicenseRevocations>(token, issuerKeys, "ZALVINIA-REVOCATIONS");
        list.Validate();
        return list;
    }

    private State Read()
    {
        return File.Exists(statePath) ? LicenseTokens.StrictRead<State>(File.ReadAllBytes(statePath)) : new(LicenseUse.Undeclared, null, null, [], null, null);
    }

    private void Write(State state)
    {
        File.WriteAllBytes(statePath + ".tmp", JsonSerializer.SerializeToUtf8Bytes(state, LicenseTokens.Json));
        File.Move(statePath + ".tmp", statePath, true);
    }
}
