/*
 * Keeps one subscription to the LicenseWorkspace found in DataContext. When that workspace reports
 * a challenge while not busy, the view queues a single focus move into the code field.
 */
namespace Zalvinia.Desktop.Controls;

using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using Zalvinia.Desktop.ViewModels;

public partial class LicenseView : UserControl
{
    private LicenseWorkspace? workspace;
    /// <summary>
    /// Set once focus has been queued for the current challenge; it is cleared when the challenge
    /// goes away or a workspace is reattached, so the next challenge can focus again.
    /// </summary>
    private bool focusedCode;

    public LicenseView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) =>
        {
            if (workspace is not null) workspace.PropertyChanged -= AccountChanged;
            workspace = null;
        };
    }

    private void Attach()
    {
        // The previous workspace is unhooked first, so repeated DataContext changes and Loaded
        // events do not stack handlers.
        if (workspace is not null)
        {
            workspace.PropertyChanged -= AccountChanged;
        }

        workspace = DataContext as LicenseWorkspace;
        focusedCode = false;
        if (workspace is not null)
        {
            workspace.PropertyChanged += AccountChanged;
        }
    }

    private void AccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (workspace is null) return;
        if (!workspace.HasChallenge)
        {
            focusedCode = false;
            return;
        }

        if (workspace.Busy || focusedCode) return;

        focusedCode = true;
        // Bring the verification field into view and move focus into it once
        // for each new challenge.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Rechecked when the queued call runs, since by then the field may be hidden or the
            // challenge gone.
            if (CodeInput.IsVisible && (workspace?.HasChallenge ?? false))
            {
                CodeInput.BringIntoView();
                CodeInput.Focus();
            }
        });
    }
}
