/*
 * Accepts a version-2 activation request only with a recent, signature-checked account proof,
 * which Validate checks against the request's device and agreement.
 */
namespace Zalvinia.Licensing;
/// <summary>Verifies the account proof carried by a signed-in activation request.</summary>
public static class LicenseAccountRequests
{
    public static AccountClaims Verify(LicenseRequest request,IReadOnlyList<LicensePublicKey> accountTrust,string agreement,DateTimeOffset now)
    {
        request.Validate();
        // CreatedUtc must be UTC and fall between one day before now and five minutes after it.
        if(request.Version!=2||request.AccountProof is null||request.CreatedUtc.Offset!=TimeSpan.Zero||
            request.CreatedUtc>now.AddMinutes(5)||request.CreatedUtc<now.AddDays(-1))
            throw new InvalidDataException("Export a current activation request while signed in to your account.");
        var account=LicenseTokens.Verify<AccountClaims>(request.AccountProof,accountTrust,"ZALVINIA-ACCOUNT");
        account.Validate(request.Device,agreement,now);
        // A proof valid when the request was created can expire before import, so its expiry is
        // checked against now.
        if(account.ExpiresUtc<=now)throw new InvalidDataException("The account proof in this request expired. Export a new signed-in request.");
        return account;
    }
}
