/*
 * Decides whether the product may be used from signed license claims, the declared use, EULA
 * acceptance, the device and recorded clock and revision highs. Evaluate runs its checks in a
 * fixed order, and the first failing check decides the result. LicenseAccess holds a replaceable
 * evaluator that every caller consults through Current or RequireUse. The revocation list record
 * validates its own shape before its families are used as the revoked set.
 */
using System.Text.Json.Serialization;

namespace Zalvinia.Licensing;

public enum LicenseCondition
{
    PersonalFree, Active, Missing, Invalid, NotStarted, Expired, Revoked, ClockRollback,
    AgreementRequired, Unverified
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LicenseRevocations(
    int Version,
    string Product,
    long Sequence,
    DateTimeOffset IssuedUtc,
    Guid[] Families)
{
    public void Validate()
    {
        // A list is rejected unless it is version 1, for this product, has sequence 1 or more and
        // a UTC-offset issue time. It must also hold at most 10,000 families, none empty and none
        // repeated.
        if (Version != 1 || !ProductIdentity.IsCompatibleProduct(Product) || Sequence < 1 || IssuedUtc.Offset != TimeSpan.Zero
            || Families is null || Families.Length > 10_000
            || Families.Any(f => f == Guid.Empty) || Families.Distinct().Count() != Families.Length)
            throw new InvalidDataException("Invalid revocation list.");
    }
}

public sealed record LicensePublicKey(string Id, string SubjectPublicKeyInfo);
public sealed record LicenseEvaluation(LicenseCondition Condition, LicenseClaims? Claims, string Message, Guid? AccountId = null)
{
    /// <summary>
    /// Only PersonalFree and Active allow running at all. Every other condition, including
    /// NotStarted and AgreementRequired, blocks use.
    /// </summary>
    public bool CanUse => Condition is LicenseCondition.PersonalFree or LicenseCondition.Active;

    /// <summary>
    /// Features need an Active commercial license whose claims list the feature. A PersonalFree
    /// condition grants no features even though CanUse is true.
    /// </summary>
    public bool Allows(LicensedFeature feature) =>
        Condition == LicenseCondition.Active && Claims?.Plan is not LicensePlan.PersonalFree
        && Claims?.Features.Contains(feature) == true;
}

public static class LicensePolicy
{
    /// <summary>
    /// highestTime and highestRevision are the largest values recorded from earlier checks. They
    /// let a rolled-back clock or an older, superseded license be detected. With the defaults,
    /// neither check can fail.
    /// </summary>
    public static LicenseEvaluation Evaluate(
        LicenseClaims? claims, LicenseUse use, bool accepted, string device, DateTimeOffset now,
        DateTimeOffset? highestTime = null, int highestRevision = 0,
        IReadOnlySet<Guid>? revoked = null)
    {
        if (!accepted || use == LicenseUse.Undeclared)
            return new(LicenseCondition.AgreementRequired, claims,
                "Read and accept the EULA and choose your intended use.");
        if (claims is null)
            return use == LicenseUse.PersonalNonCommercial
                ? new(LicenseCondition.PersonalFree, null, "Personal Free · individual, non-commercial use forever.")
                : new(LicenseCondition.Missing, null, "Commercial use requires a trial, annual subscription or perpetual license.");

        // Malformed claims become Invalid with no claims attached. Other exception types still
        // propagate to the caller.
        try { claims.Validate(); }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        { return new(LicenseCondition.Invalid, null, error.Message); }

        // A revision below the recorded high counts as superseded. For example, revision 1 after
        // revision 2 was seen gives Invalid.
        if (claims.Device != device || claims.Revision < highestRevision)
            return new(LicenseCondition.Invalid, claims, "This license belongs to another activation or has been superseded.");
        if (revoked?.Contains(claims.Family) == true)
            return new(LicenseCondition.Revoked, claims, "This license family has been revoked. Contact the publisher.");

        // Personal licenses are settled here, before the clock and period checks. They therefore
        // never report ClockRollback, NotStarted or Expired.
        if (claims.Plan == LicensePlan.PersonalFree)
            return use == LicenseUse.PersonalNonCommercial
                ? new(LicenseCondition.PersonalFree, claims, "Personal Free · individual, non-commercial use forever.")
                : new(LicenseCondition.Missing, claims, "A personal license does not permit commercial use.");

        // Five minutes of drift is tolerated. If the last check was at 10:00, a time of 09:56
        // passes and 09:54 gives ClockRollback.
        if (highestTime is { } previous && now < previous && previous - now > TimeSpan.FromMinutes(5))
            return new(LicenseCondition.ClockRollback, claims, "The clock is earlier than the last recorded license check. Correct the clock before continuing.");
        // StartsUtc is enforced exactly. IssuedUtc may lie up to five minutes ahead of the local
        // clock before NotStarted is returned.
        if (now < claims.StartsUtc || (now < claims.IssuedUtc && claims.IssuedUtc - now > TimeSpan.FromMinutes(5)))
            return new(LicenseCondition.NotStarted, claims, "The license period has not started, or the clock is incorrect.");
        // EndsUtc is exclusive, so at exactly the end instant the license has already expired. A
        // null end never expires.
        if (claims.EndsUtc is { } end && now >= end)
            return new(LicenseCondition.Expired, claims,
                "The commercial license has expired. Activate an annual or perpetual license to continue commercial work.");

        // Trial revision 2 is reported as an approved extension. Any plan not named here is
        // described as perpetual.
        return new(LicenseCondition.Active, claims, claims.Plan switch
        {
            LicensePlan.CommercialTrial => claims.Revision == 2 ? "Commercial Trial · approved extension" : "Commercial Trial · three calendar months",
            LicensePlan.CommercialAnnual => "Commercial Annual",
            _ => "Commercial Perpetual · no expiry"
        });
    }
}

public sealed class LicenseRequiredException(string message) : InvalidOperationException(message);

public static class LicenseAccess
{
    /// <summary>
    /// Until Configure is called, every check reports AgreementRequired.
    /// </summary>
    private static Func<LicenseEvaluation> evaluate = () => new(LicenseCondition.AgreementRequired, null,
        "Verify your account and accept the license terms before starting practice.");

    public static void Configure(Func<LicenseEvaluation> evaluator) => evaluate = evaluator;
    /// <summary>
    /// Not cached: each read invokes the evaluator again, so conditions such as clock and expiry
    /// are re-evaluated on every call.
    /// </summary>
    public static LicenseEvaluation Current => evaluate();
    public static void RequireUse()
    {
        var access = Current;
        if (!access.CanUse) throw new LicenseRequiredException(access.Message);
    }
}
