using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zalvinia.Licensing;

/// <summary>Exact presented claims.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseClaims(int Version, string Product, Guid Id, Guid Family, int Revision, LicensePlan Plan, string Holder, string Device, DateTimeOffset IssuedUtc, DateTimeOffset StartsUtc, DateTimeOffset? EndsUtc, DateTimeOffset? TrialStartedUtc, LicensedFeature[] Features);
