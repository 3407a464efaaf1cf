/*
 * Small immutable records used as list entries in the views, each pairing a domain object or value
 * with its display text.
 */
namespace Zalvinia.Desktop.ViewModels;

public sealed record LessonCard(Domain.Lesson Lesson, string Status);

public sealed record ProfileCard(Domain.LearnerProfile Profile, bool Active)
{
    public string Status => Active ? "Current learner" : "Switch to this learner";
}

public sealed record ReviewCard(LessonCard Card, string Reason);

public sealed record DurationChoice(int Seconds, string Label)
{
    /// <summary>
    /// Returning Label lets controls that display the item directly show its text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record FingerChoice(int Number, string Label)
{
    public override string ToString() => Label;
}
