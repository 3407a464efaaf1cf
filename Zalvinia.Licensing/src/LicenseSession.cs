/*
 * Caches the result of a verification callback with wall-clock and monotonic timestamps, and
 * re-derives the status on each read of Current without locking. ChangeAsync and RefreshAsync run
 * one at a time through a semaphore: each applies an optional change, re-verifies on a worker
 * thread and publishes a new snapshot.
 */
namespace Zalvinia.Licensing;

/// <summary>Serialized process-wide view of the current license generation. New disk files have no effect until the next refresh or change.</summary>
public sealed class LicenseSession
{
    /// <summary>Maximum accepted age of the last completed verification before product features must be considered suspended.</summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(90);

    Func<LicenseEvaluation> verify;
    readonly SemaphoreSlim serial = new(1, 1);
    readonly Func<DateTimeOffset> now;
    readonly Func<TimeSpan> monotonic;
    /// <summary>
    /// Keeps wall-clock time for rollback detection and monotonic time for the age limit, so
    /// staleness does not depend on the wall clock.
    /// </summary>
    sealed record Snapshot(LicenseEvaluation Evaluation, DateTimeOffset CheckedUtc, TimeSpan CheckedElapsed);
    Snapshot? snapshot;
    /// <summary>
    /// GetElapsedTime(0) measures from timestamp zero, which gives a monotonic reading; callers may
    /// supply either clock instead.
    /// </summary>
    public LicenseSession(Func<LicenseEvaluation> verify, Func<DateTimeOffset>? clock = null, Func<TimeSpan>? elapsed = null) { this.verify = verify; now = clock ?? (() => DateTimeOffset.UtcNow); monotonic = elapsed ?? (() => System.Diagnostics.Stopwatch.GetElapsedTime(0)); }

    /// <summary>Fresh evaluation with current time-dependent claims.</summary>
    public LicenseEvaluation Current
    {
        get
        {
            Snapshot? s = Volatile.Read(in snapshot);
            if (s is null) return new LicenseEvaluation(LicenseCondition.Invalid, null, "License verification is in progress.");
            // A snapshot taken at 10 s elapsed counts as overdue from 100 s onward.
            if (monotonic() - s.CheckedElapsed >= MaximumAge) return new LicenseEvaluation(LicenseCondition.Invalid, null, "License verification is overdue. Open License & documents to retry.");
            var current = s.Evaluation; var now = this.now().ToUniversalTime();
            // Non-active results are returned as stored, without rollback or expiry checks.
            if (current.Condition != LicenseCondition.Active) return current;
            // Backward drift of up to five minutes is tolerated.
            if (now < s.CheckedUtc.AddMinutes(-5)) return new LicenseEvaluation(LicenseCondition.ClockRollback, current.Claims, "The clock is earlier than the last verified license check. Correct the clock before continuing.");
            if (current.Claims?.EndsUtc is { } ends && now >= ends) return new LicenseEvaluation(LicenseCondition.Expired, current.Claims, "The commercial license has expired. Activate an annual or perpetual license to continue commercial work.");
            return current;
        }
    }
    public Task<LicenseEvaluation> RefreshAsync(CancellationToken cancellation = default) => ChangeAsync(null, cancellation);
    public async Task<LicenseEvaluation> ChangeAsync(Action? change, CancellationToken cancellation = default)
    {
        await serial.WaitAsync(cancellation).ConfigureAwait(false);
        // Verification sits in finally, so a snapshot is published even when the change throws,
        // though that exception still propagates. A throwing verify is stored as Invalid, and the
        // semaphore is always released.
        try { return await Task.Run(() => { try { change?.Invoke(); } finally { LicenseEvaluation e; try { e = verify(); } catch (Exception ex) { e = new LicenseEvaluation(LicenseCondition.Invalid, null, "License verification failed: " + ex.Message); } Volatile.Write(ref snapshot, new Snapshot(e, now().ToUniversalTime(), monotonic())); } return Current; }).ConfigureAwait(false); } finally { serial.Release(); }
    }
}
