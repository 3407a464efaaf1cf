/*
 * Describes a signed token binding a license family and device to an account id, and checks it
 * against a license before use.
 */
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;
/// <summary>Signed offline binding between an activation and an anonymous account device. No email or provider data.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseAccountLink(int Version,string Product,Guid Family,string Device,Guid AccountId,DateTimeOffset IssuedUtc)
{
    public void Validate()
    {
        if(Version!=1||Product!="Zalvinia"||Family==Guid.Empty||AccountId==Guid.Empty||
            !LicenseTokens.IsHash(Device)||IssuedUtc==default||IssuedUtc.Offset!=TimeSpan.Zero)
            throw new InvalidDataException("Invalid license-account authorization.");
    }
    public void Match(LicenseClaims license,DateTimeOffset now)
    {
        Validate();license.Validate();
        // Family and device must equal the license's; an issue time up to five minutes after now
        // is still accepted.
        if(license.Family!=Family||license.Device!=Device||IssuedUtc>now.AddMinutes(5))
            throw new InvalidDataException("Account authorization does not match this license family, device or time.");
    }
    public static LicenseAccountLink Verify(string token,IReadOnlyList<LicensePublicKey> issuer,LicenseClaims license,DateTimeOffset now)
    {
        // LicenseTokens.Verify checks the token against the issuer keys and this purpose label
        // before the fields are matched.
        var link=LicenseTokens.Verify<LicenseAccountLink>(token,issuer,"ZALVINIA-LICENSE-ACCOUNT");
        link.Match(license,now);return link;
    }
}
