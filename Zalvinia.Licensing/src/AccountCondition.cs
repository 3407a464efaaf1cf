/*
 * Lists the outcomes an account check can report, including clock rollback.
 */
namespace Zalvinia.Licensing;

public enum AccountCondition { Missing, Verified, Expired, Invalid, ClockRollback }
