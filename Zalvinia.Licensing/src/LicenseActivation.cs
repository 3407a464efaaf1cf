/*
 * Pairs a license token with its account-link token, rejecting null or empty values and lengths
 * above 256 KiB and 16 KiB characters respectively.
 */
using System.Text.Json.Serialization;
namespace Zalvinia.Licensing;
/// <summary>Activation pairing a license token with its account authorization token.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseActivation(int Version,string Product,string License,string AccountLink)
{
    public void Validate()
    {
        if(Version!=1||Product!="Zalvinia"||License is null||AccountLink is null||
            License.Length is <1 or >256*1024||AccountLink.Length is <1 or >16*1024)
            throw new InvalidDataException("Invalid account-linked activation.");
    }
}
