/*
 * Holds the claims of one license as a record read from JSON, where any property not in the record
 * makes deserialization fail. Validate checks the fields once they are read and throws on the
 * first invalid one.
 */
using System.Text.Json.Serialization;
namespace Zalvinia.Licensing;

/// <summary>Exact presented claims.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseClaims(int Version, string Product, Guid Id, Guid Family, int Revision, LicensePlan Plan, string Holder, string Device, DateTimeOffset IssuedUtc, DateTimeOffset StartsUtc, DateTimeOffset? EndsUtc, DateTimeOffset? TrialStartedUtc, LicensedFeature[] Features)
{
    /// <summary>
    /// A null EndsUtc makes the lifted comparison EndsUtc &lt;= StartsUtc false, so a license with
    /// no end passes. Features must be defined values with no repeats. Every failure throws the
    /// same InvalidDataException, which does not say which field failed.
    /// </summary>
    public void Validate()
    {
        // Times must be UTC and an end, when present, must come after the start. The holder
        // follows the rules of LicenseRequest.
        if (Version != 1 || !ProductIdentity.IsCompatibleProduct(Product) || Id == Guid.Empty || Family == Guid.Empty || Revision < 1
            || !Enum.IsDefined(Plan) || string.IsNullOrWhiteSpace(Holder) || Holder.Length > 200 || Holder.Any(char.IsControl)
            || !LicenseTokens.IsHash(Device) || IssuedUtc.Offset != TimeSpan.Zero || StartsUtc.Offset != TimeSpan.Zero
            || EndsUtc is { Offset.Ticks: not 0 } || TrialStartedUtc is { Offset.Ticks: not 0 } || EndsUtc <= StartsUtc
            || Features is null || Features.Any(f => !Enum.IsDefined(f)) || Features.Distinct().Count() != Features.Length)
            throw new InvalidDataException("Invalid license.");
    }
}
