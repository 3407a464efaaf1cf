/*
 * Declares the asynchronous storage contracts used by the application layer: one for the
 * dashboard, saving practice sessions and managing learner profiles, and one for progress
 * overviews and paged session history. Every method takes an owner string first and a cancellation
 * token last.
 */
using Zalvinia.Domain;

namespace Zalvinia.Application;

public interface ILearningStore
{
    Task<DashboardData> Dashboard(string owner, Guid? profileId = null, CancellationToken ct = default);
    Task<PracticeSession> SaveSession(string owner, SessionSubmission input, CancellationToken ct = default);
    Task<LearnerProfile> SaveProfile(string owner, LearnerProfile profile, CancellationToken ct = default);
    Task DeleteProfile(string owner, Guid profileId, CancellationToken ct = default);
}

public interface IAnalyticsStore
{
    Task<ProgressOverview> Overview(string owner, Guid profileId, HistoryFilter filter, CancellationToken ct = default);
    /// <summary>
    /// Unless the caller passes paging values, the first call asks for page 0 with ten sessions per
    /// page.
    /// </summary>
    Task<SessionPage> History(string owner, Guid profileId, HistoryFilter filter, int page = 0, int pageSize = 10, CancellationToken ct = default);
}
