using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zalvinia.Licensing;

namespace Zalvinia.Tests;

/// <summary>Keys, tokens and an account service that the tests make for themselves.</summary>
internal static class Issuer
{
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly LicensePublicKey[] Trust = [LicenseTokens.PublicKey(Key)];

    /// <summary>Signs a document of any type, as the publisher's services do.</summary>
    public static string Token(object payload, string type, ECDsa? key = null)
    {
        key ??= Key;
        static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var input = Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = type, kid = LicenseTokens.PublicKey(key).Id })) + "." + Encode(JsonSerializer.SerializeToUtf8Bytes(payload, LicenseTokens.Json));
        return input + "." + Encode(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public static LicenseClaims Claims(string device, LicensePlan plan = LicensePlan.CommercialAnnual, DateTimeOffset? ends = null, int revision = 1, Guid? family = null) =>
        new(1, "Zalvinia", Guid.NewGuid(), family ?? Guid.NewGuid(), revision, plan, "Example Ltd", device, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(-1), ends, null, [LicensedFeature.ProfessionalReports]);

    public static string Activation(LicenseClaims claims, Guid account) => JsonSerializer.Serialize(new LicenseActivation(1, "Zalvinia",
        LicenseTokens.Sign(claims, Key, "ZALVINIA-LICENSE"),
        LicenseTokens.Sign(new LicenseAccountLink(1, "Zalvinia", claims.Family, claims.Device, account, DateTimeOffset.UtcNow), Key, "ZALVINIA-LICENSE-ACCOUNT")), LicenseTokens.Json);

    public static AccountCredential Credential(string device, string agreement, LicenseUse use = LicenseUse.PersonalNonCommercial, DateTimeOffset? issued = null, Guid? account = null)
    {
        var session = AccountProtocol.NewRequestId();
        var start = issued ?? DateTimeOffset.UtcNow.AddMinutes(-1);
        var claims = new AccountClaims(1, "Zalvinia", account ?? Guid.NewGuid(), "ada@example.test", device, use, agreement, start, start.AddHours(1), session);
        return new(Token(claims, "ZALVINIA-ACCOUNT"), session + "." + AccountProtocol.NewRequestId(), DateTimeOffset.UtcNow.AddDays(30), false);
    }
}

/// <summary>Answers the account client's requests in place of the service.</summary>
internal sealed class ServiceHandler(Func<HttpRequestMessage, (HttpStatusCode Status, object? Body)> answer) : HttpMessageHandler
{
    public List<string> Routes { get; } = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Routes.Add(request.RequestUri!.Segments[^1]);
        var (status, body) = answer(request);
        var response = new HttpResponseMessage(status) { RequestMessage = request, Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, LicenseTokens.Json)) };
        response.Content.Headers.ContentType = new("application/json");
        if (status == HttpStatusCode.Found) response.Headers.Location = new("https://elsewhere.test/");
        return Task.FromResult(response);
    }
}

public sealed class LicensingTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zalvinia-licence-" + Guid.NewGuid());
    private static readonly string Device = LicenseTokens.Hash([1, 2, 3]);
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void TokensVerifyOnlyTrustedUnalteredDocumentsOfTheirType()
    {
        var claims = Issuer.Claims(Device);
        var token = LicenseTokens.Sign(claims, Issuer.Key, "ZALVINIA-LICENSE");
        Assert.Equal(claims.Id, LicenseTokens.Verify<LicenseClaims>(token, Issuer.Trust, "ZALVINIA-LICENSE").Id);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<CryptographicException>(() => LicenseTokens.Verify<LicenseClaims>(LicenseTokens.Sign(claims, stranger, "ZALVINIA-LICENSE"), Issuer.Trust, "ZALVINIA-LICENSE"));
        Assert.Throws<CryptographicException>(() => LicenseTokens.Verify<LicenseClaims>(token, [], "ZALVINIA-LICENSE"));
        Assert.Throws<InvalidDataException>(() => LicenseTokens.Verify<LicenseClaims>(token, Issuer.Trust, "ZALVINIA-REVOCATIONS"));
        var parts = token.Split('.');
        var altered = Issuer.Token(claims with { Plan = LicensePlan.CommercialPerpetual }, "ZALVINIA-LICENSE").Split('.')[1];
        Assert.Throws<CryptographicException>(() => LicenseTokens.Verify<LicenseClaims>($"{parts[0]}.{altered}.{parts[2]}", Issuer.Trust, "ZALVINIA-LICENSE"));
        Assert.Throws<InvalidDataException>(() => LicenseTokens.StrictRead<LicensePublicKey>("{\"Id\":\"a\",\"Id\":\"b\",\"SubjectPublicKeyInfo\":\"c\"}"u8));
        Assert.Throws<ArgumentException>(() => LicenseTokens.Sign(claims, Issuer.Key, "ZALVINIA-ACCOUNT"));
    }

    [Fact]
    public void ClaimsValidationRefusesMalformedLicences()
    {
        var claims = Issuer.Claims(Device, ends: DateTimeOffset.UtcNow.AddDays(300));
        claims.Validate();
        Assert.Throws<InvalidDataException>(() => (claims with { Revision = 0 }).Validate());
        Assert.Throws<InvalidDataException>(() => (claims with { Holder = "a\nb" }).Validate());
        Assert.Throws<InvalidDataException>(() => (claims with { EndsUtc = claims.StartsUtc }).Validate());
        Assert.Throws<InvalidDataException>(() => (claims with { StartsUtc = claims.StartsUtc.ToOffset(TimeSpan.FromHours(2)) }).Validate());
        Assert.Throws<InvalidDataException>(() => (claims with { Features = [LicensedFeature.Automation, LicensedFeature.Automation] }).Validate());
        Assert.Throws<InvalidDataException>(() => (claims with { Plan = (LicensePlan)9 }).Validate());
    }

    [Fact]
    public void PolicyBranches()
    {
        var now = DateTimeOffset.UtcNow;
        LicenseCondition Of(LicenseClaims? claims, LicenseUse use = LicenseUse.Commercial, bool accepted = true, DateTimeOffset? highest = null, int revision = 0, Guid? revoked = null) =>
            LicensePolicy.Evaluate(claims, use, accepted, Device, now, highest, revision, revoked is null ? null : new HashSet<Guid> { revoked.Value }).Condition;
        var annual = Issuer.Claims(Device, ends: now.AddDays(100), revision: 2);
        Assert.Equal(LicenseCondition.AgreementRequired, Of(null, accepted: false));
        Assert.Equal(LicenseCondition.AgreementRequired, Of(annual, LicenseUse.Undeclared));
        Assert.Equal(LicenseCondition.PersonalFree, Of(null, LicenseUse.PersonalNonCommercial));
        Assert.Equal(LicenseCondition.Missing, Of(null));
        Assert.Equal(LicenseCondition.Invalid, Of(annual with { Product = "Other" }));
        Assert.Equal(LicenseCondition.Invalid, Of(annual with { Device = LicenseTokens.Hash([9]) }));
        Assert.Equal(LicenseCondition.Invalid, Of(annual, revision: 3));
        Assert.Equal(LicenseCondition.Revoked, Of(annual, revoked: annual.Family));
        Assert.Equal(LicenseCondition.Missing, Of(annual with { Plan = LicensePlan.PersonalFree }));
        Assert.Equal(LicenseCondition.ClockRollback, Of(annual, highest: now.AddMinutes(10)));
        Assert.Equal(LicenseCondition.Active, Of(annual, highest: now.AddMinutes(4)));
        Assert.Equal(LicenseCondition.NotStarted, Of(annual with { StartsUtc = now.AddMinutes(1) }));
        Assert.Equal(LicenseCondition.Expired, Of(annual with { EndsUtc = now }));
        var active = LicensePolicy.Evaluate(annual, LicenseUse.Commercial, true, Device, now);
        Assert.True(active.Allows(LicensedFeature.ProfessionalReports));
        Assert.False(active.Allows(LicensedFeature.Automation));
        Assert.Equal("Commercial Trial · approved extension", LicensePolicy.Evaluate(annual with { Plan = LicensePlan.CommercialTrial }, LicenseUse.Commercial, true, Device, now).Message);
    }

    [Fact]
    public void StoreAcceptsImportsAndRevokesActivations()
    {
        var store = new LicenseLocalStore(Issuer.Trust, folder);
        Assert.True(LicenseTokens.IsHash(store.Device));
        Assert.Equal(store.Device, new LicenseLocalStore(Issuer.Trust, folder).Device);
        Assert.Equal(LicenseCondition.AgreementRequired, store.Evaluate().Condition);
        store.Accept(LicenseUse.PersonalNonCommercial);
        Assert.Equal(LicenseCondition.PersonalFree, store.Evaluate().Condition);
        store.Accept(LicenseUse.Commercial);
        Assert.Equal(LicenseCondition.Missing, store.Evaluate().Condition);
        var account = Guid.NewGuid();
        store.ImportActivation(Issuer.Activation(Issuer.Claims(store.Device, LicensePlan.CommercialTrial, revision: 2), account));
        var claims = Issuer.Claims(store.Device);
        store.ImportActivation(Issuer.Activation(claims, account));
        var active = store.Evaluate();
        Assert.Equal((LicenseCondition.Active, account), (active.Condition, active.AccountId));
        Assert.Throws<InvalidDataException>(() => store.ImportActivation(Issuer.Activation(Issuer.Claims(Device), account)));
        Assert.Throws<CryptographicException>(() => new LicenseLocalStore([], folder).ImportActivation(Issuer.Activation(claims, account)));
        Assert.Equal(LicenseCondition.Invalid, new LicenseLocalStore([], folder).Evaluate().Condition);
        string Revocations(long sequence, params Guid[] families) => LicenseTokens.Sign(new LicenseRevocations(1, "Zalvinia", sequence, DateTimeOffset.UtcNow, families), Issuer.Key, "ZALVINIA-REVOCATIONS");
        store.ImportRevocations(Revocations(2, claims.Family));
        Assert.Equal(LicenseCondition.Revoked, store.Evaluate().Condition);
        Assert.Throws<InvalidDataException>(() => store.ImportRevocations(Revocations(2)));
        store.ImportRevocations(Revocations(3));
        Assert.Equal(LicenseCondition.Active, store.Evaluate().Condition);
        store.ImportActivation(LicenseTokens.Sign(claims, Issuer.Key, "ZALVINIA-LICENSE") + "\n");
        var verified = LicenseTokens.Verify<AccountClaims>(Issuer.Credential(store.Device, LegalDocuments.AgreementDigest, LicenseUse.Commercial, account: account).AccountProof, Issuer.Trust, "ZALVINIA-ACCOUNT");
        Assert.Contains("Link this commercial license", AccountProtocol.Gate(store.Evaluate(), verified, DateTimeOffset.UtcNow).Message);
    }

    [Fact]
    public void ExportedRequestIsReadBackWithItsAccountProof()
    {
        var store = new LicenseLocalStore(Issuer.Trust, folder);
        var credential = Issuer.Credential(store.Device, LegalDocuments.AgreementDigest);
        var request = store.Request("  Example Ltd ", credential.AccountProof);
        var read = JsonSerializer.Deserialize<LicenseRequest>(JsonSerializer.Serialize(request))!;
        Assert.Equal("Example Ltd", read.Holder);
        Assert.Equal("ada@example.test", LicenseAccountRequests.Verify(read, Issuer.Trust, LegalDocuments.AgreementDigest, DateTimeOffset.UtcNow).Email);
        Assert.Throws<InvalidDataException>(() => LicenseAccountRequests.Verify(read with { Device = Device }, Issuer.Trust, LegalDocuments.AgreementDigest, DateTimeOffset.UtcNow));
        Assert.Throws<InvalidDataException>(() => LicenseAccountRequests.Verify(read, Issuer.Trust, LegalDocuments.AgreementDigest, DateTimeOffset.UtcNow.AddDays(2)));
        Assert.Throws<InvalidDataException>(() => store.Request(" ", credential.AccountProof));
    }

    [Fact]
    public async Task AccountClientSpeaksTheProtocolAndMapsErrors()
    {
        var credential = Issuer.Credential(Device, "agreement");
        var status = HttpStatusCode.OK;
        var handler = new ServiceHandler(request => request.RequestUri!.Segments[^1] switch
        {
            _ when status != HttpStatusCode.OK => (status, new { }),
            "challenges" => (status, new AccountChallenge(AccountProtocol.NewRequestId(), DateTimeOffset.UtcNow.AddMinutes(10), "Code sent.")),
            _ => (status, credential)
        });
        using var client = new AccountClient(handler);
        var challenge = await client.ChallengeAsync("Ada@Example.test", Device, LicenseUse.PersonalNonCommercial, "agreement", true);
        Assert.Equal("Code sent.", challenge.Message);
        Assert.Equal(credential.AccountProof, (await client.VerifyAsync(challenge, "12345678", Device, AccountProtocol.NewRequestId())).AccountProof);
        Assert.Equal(["challenges", "verify"], handler.Routes);
        await Assert.ThrowsAsync<FormatException>(() => client.VerifyAsync(challenge, "1234", Device, AccountProtocol.NewRequestId()));
        await Assert.ThrowsAsync<FormatException>(() => client.ChallengeAsync("ada@example.test", Device, LicenseUse.Undeclared, "agreement", true));
        async Task<string> Code(Task call) => (await Assert.ThrowsAsync<AccountServiceException>(() => call)).Code;
        status = HttpStatusCode.Unauthorized;
        Assert.Equal("invalid_code", await Code(client.VerifyAsync(challenge, "12345678", Device, AccountProtocol.NewRequestId())));
        Assert.Equal("invalid_session", await Code(client.RefreshAsync(credential.RefreshToken, Device, AccountProtocol.NewRequestId())));
        status = HttpStatusCode.TooManyRequests;
        Assert.Equal("rate_limited", await Code(client.LogoutAsync(credential.RefreshToken, Device)));
        status = HttpStatusCode.BadRequest;
        Assert.Equal("invalid_request", await Code(client.ChallengeAsync("ada@example.test", Device, LicenseUse.Commercial, "agreement", true)));
        status = HttpStatusCode.Found;
        Assert.Contains("redirect", (await Assert.ThrowsAsync<AccountServiceException>(() => client.RefreshAsync(credential.RefreshToken, Device, AccountProtocol.NewRequestId()))).Message);
    }

    [Fact]
    public async Task AccountSessionVerifiesPersistsRefreshesAndSignsOut()
    {
        var first = Issuer.Credential(Device, "agreement", issued: DateTimeOffset.UtcNow.AddHours(-2));
        var renewed = Issuer.Credential(Device, "agreement");
        var status = HttpStatusCode.OK;
        var handler = new ServiceHandler(request => request.RequestUri!.Segments[^1] switch
        {
            _ when status != HttpStatusCode.OK => (status, new { }),
            "verify" => (status, Issuer.Credential(Device, "agreement")),
            "logout" => (status, new { SignedOut = true }),
            _ => (status, renewed)
        });
        AccountLocalSession Session() => new(folder, new AccountClient(handler), Issuer.Trust, Device, "agreement");
        var session = Session();
        Assert.Equal(AccountCondition.Missing, (await session.LoadAsync()).Condition);
        var challenge = new AccountChallenge(AccountProtocol.NewRequestId(), DateTimeOffset.UtcNow.AddMinutes(10), "sent");
        Assert.True((await session.VerifyAsync(challenge, "12345678", AccountProtocol.NewRequestId())).CanUse);
        Assert.Equal(AccountCondition.Verified, (await Session().LoadAsync()).Condition);
        Assert.Equal(AccountCondition.Invalid, (await new AccountLocalSession(folder, new AccountClient(handler), Issuer.Trust, Device, "other").LoadAsync()).Condition);

        File.WriteAllBytes(Path.Combine(folder, "account.json"), JsonSerializer.SerializeToUtf8Bytes(first, LicenseTokens.Json));
        session = Session();
        Assert.Equal(AccountCondition.Expired, (await session.LoadAsync()).Condition);
        status = HttpStatusCode.ServiceUnavailable;
        await Assert.ThrowsAsync<AccountServiceException>(() => session.RefreshAsync());
        Assert.Equal(AccountCondition.Expired, (await Session().LoadAsync()).Condition);
        status = HttpStatusCode.OK;
        Assert.Equal(renewed.AccountProof, await session.ExportProofAsync());
        Assert.Equal(AccountCondition.Verified, (await Session().LoadAsync()).Condition);
        status = HttpStatusCode.Unauthorized;
        await Assert.ThrowsAsync<AccountServiceException>(() => session.RefreshAsync(force: true));
        Assert.Equal(AccountCondition.Missing, (await Session().LoadAsync()).Condition);

        File.WriteAllBytes(Path.Combine(folder, "account.json"), JsonSerializer.SerializeToUtf8Bytes(Issuer.Credential(Device, "agreement", issued: DateTimeOffset.UtcNow.AddMinutes(30)), LicenseTokens.Json));
        Assert.Equal(AccountCondition.ClockRollback, (await Session().LoadAsync()).Condition);
        status = HttpStatusCode.OK;
        session = Session();
        await session.LoadAsync();
        await session.SignOutAsync();
        Assert.Equal("logout", handler.Routes[^1]);
        Assert.Equal(AccountCondition.Missing, (await Session().LoadAsync()).Condition);
    }

    [Fact]
    public void GateNeedsAnAccountAndMatchesLinkedLicences()
    {
        var now = DateTimeOffset.UtcNow;
        var account = LicenseTokens.Verify<AccountClaims>(Issuer.Credential(Device, "a", LicenseUse.Commercial).AccountProof, Issuer.Trust, "ZALVINIA-ACCOUNT");
        var free = new LicenseEvaluation(LicenseCondition.PersonalFree, null, "free");
        Assert.Equal(LicenseCondition.Unverified, AccountProtocol.Gate(free, null, now).Condition);
        Assert.Equal(LicenseCondition.Unverified, AccountProtocol.Gate(free, account, now.AddHours(2)).Condition);
        Assert.Equal(LicenseCondition.Invalid, AccountProtocol.Gate(free, account, now).Condition);
        Assert.True(AccountProtocol.Gate(free, account with { IntendedUse = LicenseUse.PersonalNonCommercial }, now).CanUse);
        var active = new LicenseEvaluation(LicenseCondition.Active, null, "active", account.AccountId);
        Assert.Same(active, AccountProtocol.Gate(active, account, now));
        Assert.Contains("different", AccountProtocol.Gate(active with { AccountId = Guid.NewGuid() }, account, now).Message);
    }

    [Fact]
    public async Task SessionGoesStaleAndDetectsClockRollback()
    {
        var wall = DateTimeOffset.UtcNow; var elapsed = TimeSpan.Zero;
        var claims = Issuer.Claims(Device, ends: wall.AddDays(1));
        var session = new LicenseSession(() => new(LicenseCondition.Active, claims, "active"), () => wall, () => elapsed);
        Assert.Equal(LicenseCondition.Invalid, session.Current.Condition);
        await session.RefreshAsync();
        Assert.Equal(LicenseCondition.Active, session.Current.Condition);
        wall = wall.AddMinutes(-6);
        Assert.Equal(LicenseCondition.ClockRollback, session.Current.Condition);
        wall = wall.AddDays(2);
        Assert.Equal(LicenseCondition.Expired, session.Current.Condition);
        elapsed = LicenseSession.MaximumAge;
        Assert.Contains("overdue", session.Current.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ChangeAsync(() => throw new InvalidOperationException()));
        Assert.NotEqual(LicenseCondition.Invalid, session.Current.Condition);
    }

    [Fact]
    public void AccessDeniesUntilConfiguredWithAUsableEvaluation()
    {
        Assert.Throws<LicenseRequiredException>(LicenseAccess.RequireUse);
        LicenseAccess.Configure(() => new(LicenseCondition.PersonalFree, null, "free"));
        LicenseAccess.RequireUse();
        LicenseAccess.Configure(() => new(LicenseCondition.Expired, null, "expired"));
        Assert.Equal("expired", Assert.Throws<LicenseRequiredException>(LicenseAccess.RequireUse).Message);
    }

    [Fact]
    public void FileLockIsExclusiveUntilReleased()
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, InstalledApplicationLease.LockName);
        using (ExclusiveFileLock.Acquire(path))
            Assert.ThrowsAny<IOException>(() => ExclusiveFileLock.Acquire(path, TimeSpan.FromMilliseconds(50)));
        using (ExclusiveFileLock.Acquire(path)) { }
        Assert.Throws<ArgumentOutOfRangeException>(() => ExclusiveFileLock.Acquire(path, TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void LegalDocumentsAreEmbeddedAndDigested()
    {
        Assert.All(LegalDocuments.Names, name => Assert.StartsWith("# ", LegalDocuments.Read(name)));
        Assert.Throws<ArgumentException>(() => LegalDocuments.Read("OTHER"));
    }
}
