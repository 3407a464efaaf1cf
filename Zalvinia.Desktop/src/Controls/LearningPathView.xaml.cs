namespace Zalvinia.Desktop.Controls;

using System.Windows.Controls;

/// <summary>
/// Learning route surface: training level, scenario topic, unit, progress and
/// kind pickers, with a collapsible level explorer for the full route.
/// </summary>
public partial class LearningPathView : UserControl
{
    /// <summary>
    /// All content and bindings come from the XAML; the code-behind only loads it.
    /// </summary>
    public LearningPathView() { InitializeComponent(); }
}
