/*
 * Describes an activation request as a record that rejects unknown JSON members and checks its own
 * fields through Validate before use.
 */
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;

/// <summary>Activation request identifying the product, device and holder.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseRequest(int Version, string Product, string Device, string Holder, DateTimeOffset CreatedUtc, string? AccountProof = null)
{
    public void Validate()
    {
        // Version 1 must omit AccountProof, and version 2 needs one of 1 to 16,384 characters.
        // Holder must be non-blank, at most 200 characters, and free of control characters.
        if (Version is not (1 or 2) || !ProductIdentity.IsCompatibleProduct(Product)
            || !LicenseTokens.IsHash(Device) || string.IsNullOrWhiteSpace(Holder) || Holder.Length > 200 || Holder.Any(char.IsControl)
            || (Version == 1 && AccountProof is not null) || (Version == 2 && AccountProof is not { Length: > 0 and <= 16_384 }))
            throw new InvalidDataException("Invalid activation request.");
    }
}
