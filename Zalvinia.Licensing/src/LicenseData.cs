/*
 * Enumerations name license plans, declared uses and licensable features; values count up from
 * zero, so Undeclared is LicenseUse's default.
 */
namespace Zalvinia.Licensing;

public enum LicensePlan
{
    PersonalFree,
    CommercialTrial,
    CommercialAnnual,
    CommercialPerpetual
}

public enum LicenseUse
{
    Undeclared,
    PersonalNonCommercial,
    Commercial
}

public enum LicensedFeature
{
    Automation,
    ProfessionalReports,
    ClassroomTools,
    LearningPlans,
    AdvancedPractice
}
