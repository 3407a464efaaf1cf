/*
 * Builds key caps either for the numeric pad or for the rows of the chosen layout, then colours
 * them from the current hint. Build runs on Loaded and whenever the layout, pad or explore
 * property changes, recreating every cap and refilling the shared keys list. A hint change only
 * reruns Paint over that list. In explore mode, caps whose key has guidance become buttons that
 * raise KeySelected with the key string.
 */
namespace Zalvinia.Desktop.Controls;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Zalvinia.Application;

/// <summary>Draws a layout and highlights the character expected next.</summary>
public sealed class KeyboardGuide : UserControl
{
    public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
        nameof(Layout), typeof(string), typeof(KeyboardGuide), new("QWERTY", Rebuild));
    public static readonly DependencyProperty NumericPadProperty = DependencyProperty.Register(
        nameof(NumericPad), typeof(bool), typeof(KeyboardGuide), new(false, Rebuild));
    public static readonly DependencyProperty ExploreProperty = DependencyProperty.Register(
        nameof(Explore), typeof(bool), typeof(KeyboardGuide), new(false, Rebuild));
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint), typeof(KeyGuidance), typeof(KeyboardGuide), new(null, Repaint));

    /// <summary>
    /// Holds one entry per cap built by Cap, with the key string used for matching and the hand
    /// that owns it; it is cleared at the start of each Build.
    /// </summary>
    private readonly List<(Border Surface, TextBlock Label, string Key, string Hand)> keys = [];

    public string Layout { get => (string)GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }
    public bool NumericPad { get => (bool)GetValue(NumericPadProperty); set => SetValue(NumericPadProperty, value); }
    public bool Explore { get => (bool)GetValue(ExploreProperty); set => SetValue(ExploreProperty, value); }
    public KeyGuidance? Hint { get => (KeyGuidance?)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    public event Action<string>? KeySelected;

    public KeyboardGuide()
    {
        Loaded += (_, _) => Build();
        Focusable = false;
    }

    private static void Rebuild(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((KeyboardGuide)d).Build();
    private static void Repaint(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((KeyboardGuide)d).Paint();

    private FrameworkElement Cap(string key, string label, string hand)
    {
        var text = new TextBlock
        {
            Text = label,
            FontFamily = new("Cascadia Mono, Consolas"),
            FontSize = key.Length > 1 ? 10 : 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var surface = new Border
        {
            Child = text,
            CornerRadius = new(6),
            Margin = new(3),
            BorderThickness = new(1, 1, 1, 3),
            MinHeight = 36
        };
        // The cap is registered before the explore check, so Paint covers plain and clickable caps
        // alike.
        keys.Add((surface, text, key, hand));

        // Outside explore mode, or when the catalog has no guidance for this key in the current
        // layout and pad mode, the bare surface is returned.
        if (!Explore || KeyGuidanceCatalog.Find(key, Layout, NumericPad) is null)
        {
            return surface;
        }

        var button = new Button
        {
            Content = surface,
            Padding = new(0),
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(button, "Explore " + label);
        button.Click += (_, _) => KeySelected?.Invoke(key);
        return button;
    }

    private void Build()
    {
        keys.Clear();
        var host = new StackPanel();

        if (NumericPad)
        {
            var grid = new Grid { Width = 250, Height = 260 };
            for (int r = 0; r < 6; r++) grid.RowDefinitions.Add(new());
            for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new());
            // Tuple fields are key, label, row, column, row span and column span. Plus and Enter
            // span two rows, while 0, Backspace and Space span two columns.
            foreach ((string key, string label, int row, int column, int height, int width) in new[]
            {
                ("/", "/", 0, 1, 1, 1), ("*", "*", 0, 2, 1, 1), ("-", "−", 0, 3, 1, 1),
                ("7", "7", 1, 0, 1, 1), ("8", "8", 1, 1, 1, 1), ("9", "9", 1, 2, 1, 1), ("+", "+", 1, 3, 2, 1),
                ("4", "4", 2, 0, 1, 1), ("5", "5 ·", 2, 1, 1, 1), ("6", "6", 2, 2, 1, 1),
                ("1", "1", 3, 0, 1, 1), ("2", "2", 3, 1, 1, 1), ("3", "3", 3, 2, 1, 1), ("\n", "Enter", 3, 3, 2, 1),
                ("0", "0", 4, 0, 1, 2), (".", ".", 4, 2, 1, 1),
                ("Backspace", "⌫", 5, 0, 1, 2), (" ", "Space", 5, 2, 1, 2)
            })
            {
                // Every pad cap is assigned to the right hand.
                FrameworkElement element = Cap(key, label, "Right");
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                Grid.SetRowSpan(element, height);
                Grid.SetColumnSpan(element, width);
                grid.Children.Add(element);
            }
            host.Children.Add(grid);
        }
        else
        {
            foreach (string row in KeyboardCatalog.Rows(Layout))
            {
                var panel = new Grid();
                string[] labels = row.Split('|');
                for (int i = 0; i < labels.Length; i++)
                {
                    string label = labels[i];
                    // Labels map to the typed character: ⌫ becomes Backspace, Enter becomes a
                    // newline and Tab becomes a tab; all other labels stay as written.
                    string key = label == "⌫" ? "Backspace" : label == "Enter" ? "\n" : label == "Tab" ? "\t" : label;
                    // A Shift in column 0 belongs to the left hand and any other Shift to the
                    // right; every other key asks the catalog for its hand.
                    string hand = label == "Shift" ? (i == 0 ? "Left" : "Right") : KeyboardCatalog.Position(key, Layout).Hand;
                    // Multi-character labels get a 1.5 star width, so labels A, B and Tab split
                    // their row 1:1:1.5.
                    panel.ColumnDefinitions.Add(new() { Width = new(label.Length > 1 ? 1.5 : 1, GridUnitType.Star) });

                    FrameworkElement element = Cap(key, label, hand);
                    Grid.SetColumn(element, i);
                    panel.Children.Add(element);
                }
                host.Children.Add(panel);
            }
            // Space appears once, below the rows, with hand Both and a fixed width of 340.
            FrameworkElement thumb = Cap(" ", "Space · either thumb", "Both");
            thumb.Width = 340;
            host.Children.Add(thumb);
        }

        Content = host;
        Paint();
    }

    private void Paint()
    {
        foreach ((Border surface, TextBlock label, string key, string hand) in keys)
        {
            // Every cap is reset to theme colours first, so a cap highlighted by the previous hint
            // loses that highlight.
            surface.SetResourceReference(Border.BackgroundProperty, "SoftBrush");
            surface.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");

            if (Hint?.HomeKey == key) surface.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");

            // The expected key's fill overrides the home-key border set above. A Shift cap turns
            // teal only when its hand matches the hint's Shift hand and it is not the expected
            // key.
            if (Hint?.BaseKey == key)
            {
                surface.Background = new SolidColorBrush(Color.FromRgb(102, 81, 214));
                surface.BorderBrush = new SolidColorBrush(Color.FromRgb(83, 62, 187));
                label.Foreground = Brushes.White;
            }
            else if (key == "Shift" && Hint?.ShiftHand == hand)
            {
                surface.Background = new SolidColorBrush(Color.FromRgb(47, 125, 113));
                label.Foreground = Brushes.White;
            }
        }
    }
}
