namespace Zalvinia.Desktop;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zalvinia.Desktop.Core;
using Zalvinia.Desktop.ViewModels;

public partial class MainWindow : Window
{
    private readonly MainViewModel model;
    private readonly LocalLearningStore store;
    private readonly LicenseWorkspace licensing;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool composing, closing, closed;

    public MainWindow(MainViewModel model, LocalLearningStore store, LicenseWorkspace licensing)
    {
        InitializeComponent();
        this.model = model; this.store = store; this.licensing = licensing;
        DataContext = model;
        ExplorerGuide.KeySelected += model.SelectExplorerKey;
        model.FocusPractice += () =>
        {
            PracticeInput.Text = model.Typed;
            PracticeInput.CaretIndex = PracticeInput.Text.Length;
            PracticeInput.Focus();
        };
        // An IME composition is handed to the view model only once it is committed, and then once
        // after the box has applied it, since no TextChanged follows when nothing changes.
        TextCompositionManager.AddPreviewTextInputStartHandler(PracticeInput, (_, _) => { composing = true; model.Composition(true); });
        TextCompositionManager.AddPreviewTextInputHandler(PracticeInput, (_, _) =>
        {
            composing = false; model.Composition(false);
            Dispatcher.InvokeAsync(() => PracticeInputChanged(PracticeInput, null!));
        });
        timer.Tick += async (_, _) => await model.Tick();
        timer.Start();
    }

    private void PracticeInputChanged(object sender, TextChangedEventArgs e)
    {
        if (composing) return;
        var visible = model.Input(PracticeInput.Text);
        if (visible == PracticeInput.Text) return;
        PracticeInput.Text = visible;
        PracticeInput.CaretIndex = visible.Length;
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        if (closed) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        timer.Stop();
        if (!await model.PrepareForClose() && MessageBox.Show(this,
            "Your current practice could not be saved or checkpointed. Close anyway?", "Zalvinia",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            model.CancelClose();
            closing = false;
            timer.Start();
            return;
        }
        licensing.Dispose();
        store.Dispose();
        closed = true;
        Close();
    }
}
