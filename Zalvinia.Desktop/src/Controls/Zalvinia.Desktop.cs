/*
 * Draws a typing passage whose characters are coloured by whether they are typed, correct or
 * wrong, rebuilding every run when either bound string changes. The same namespace holds a bare
 * settings user control and a template selector that climbs the tree to reuse the nearest ComboBox
 * item template.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using Zalvinia.Engine;
namespace Zalvinia.Desktop.Controls {
    public sealed class PassageView : TextBlock {
        public static readonly DependencyProperty ExpectedProperty = DependencyProperty.Register("Expected", typeof(string), typeof(PassageView), new PropertyMetadata("", Changed));
        public static readonly DependencyProperty TypedProperty = DependencyProperty.Register("Typed", typeof(string), typeof(PassageView), new PropertyMetadata("", Changed));
        public string Expected { get => (string)GetValue(ExpectedProperty); set => SetValue(ExpectedProperty, value); }
        public string Typed { get => (string)GetValue(TypedProperty); set => SetValue(TypedProperty, value); }
        public PassageView() {
            FontFamily = new FontFamily("Cascadia Mono, Consolas");
            FontSize = 21;
            LineHeight = 37;
            TextWrapping = TextWrapping.Wrap;
            MinHeight = 150;
        }
        /// <summary>
        /// Both properties share this callback, so any change to either string clears and rebuilds
        /// all runs.
        /// </summary>
        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((PassageView)d).Render();
        public void Render() {
            Inlines.Clear();
            var expected = TypingScorer.Elements(Expected);
            var typed = TypingScorer.Elements(Typed);
            // The visible window keeps 45 elements behind the cursor and shows at most 220.
            // Example: typed length 100 and expected length 500 give start 55 and end 275, so both
            // ellipses appear.
            int start = Math.Max(0, typed.Length - 45);
            int end = Math.Min(expected.Length, start + 220);
            if (start > 0) Inlines.Add(new Run("… "));
            for (int index = start; index < end; index++) {
                // Newline and tab get visible marks, and the newline mark still breaks the line.
                string text = expected[index] switch {
                    "\n" => "↵\n",
                    "\t" => "⇥   ",
                    _ => expected[index]
                };
                var run = new Run(text);
                bool isTyped = index < typed.Length;
                // Comparison is element by element on the output of TypingScorer.Elements, by
                // index.
                bool isWrong = isTyped && typed[index] != expected[index];
                string brushKey = isTyped ? (isWrong ? "ErrorBrush" : "SuccessBrush") : "MutedBrush";
                // TryFindResource gives null for a missing key, so the cast brush is then null.
                run.Foreground = TryFindResource(brushKey) as Brush;
                if (isWrong) {
                    run.Background = TryFindResource("ErrorSoftBrush") as Brush;
                    run.TextDecorations = System.Windows.TextDecorations.Underline;
                }
                // The element at the typed length is the cursor, and its style replaces the plain
                // muted one; if typed reaches end, no visible run gets it.
                if (index == typed.Length) {
                    run.Background = TryFindResource("AccentSoftBrush") as Brush;
                    run.Foreground = TryFindResource("AccentBrush") as Brush;
                    run.TextDecorations = System.Windows.TextDecorations.Underline;
                }
                Inlines.Add(run);
            }
            if (end < expected.Length) Inlines.Add(new Run(" …"));
        }
    }
    public partial class ProfileSettingsView : UserControl {
        public ProfileSettingsView() {
            InitializeComponent();
        }
    }
    public sealed class SelectionChrome : DataTemplateSelector {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            DependencyObject current = container;
            while (current != null) {
                if (current is ComboBox comboBox && comboBox.ItemTemplate != null) return comboBox.ItemTemplate;
                DependencyObject parent = LogicalTreeHelper.GetParent(current);
                // When there is no logical parent, as inside a control template, the walk follows
                // TemplatedParent.
                if (parent == null) parent = (current as FrameworkElement)?.TemplatedParent;
                current = parent;
            }
            // Only reached when no ancestor ComboBox has an ItemTemplate.
            return base.SelectTemplate(item, container);
        }
    }
}
