using Zalvinia.Application;
using Zalvinia.Domain;

namespace Zalvinia.Desktop.ViewModels;

/// <summary>Карточка уровня в каталоге упражнений.</summary>
public sealed record TrainingLevelCard(TrainingLevel Level, TrainingProgress? Progress);

/// <summary>Карточка награды.</summary>
public sealed record AwardCard(string Icon, string Title, string Description, int Percent, string Status);

/// <summary>Элемент мини-графика на панели статистики.</summary>
public sealed record ChartBar(string Day, double Height, string Label);
