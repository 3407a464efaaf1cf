using Zalvinia.Application;

namespace Zalvinia.Desktop.ViewModels;

/// <summary>A training level's card in the learning path.</summary>
public sealed record TrainingLevelCard(TrainingLevel Level, TrainingProgress? Progress);

/// <summary>An achievement's card.</summary>
public sealed record AwardCard(string Icon, string Title, string Description, int Percent, string Status);

/// <summary>One day's bar in the overview's weekly chart.</summary>
public sealed record ChartBar(string Day, double Height, string Label);
