/*
 * Gives the window's bulk-action header buttons their hover colors and runs a mutation over the
 * selected items. Both pointer handlers choose colors from the button's string Tag, so entering
 * and leaving a button style it the same way for a given tag. RunBulkMutationAsync needs an active
 * session and at least one selected item before it calls the supplied mutation, and it refreshes
 * the vault only when the mutation succeeds.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace WelleZo;
/// <summary>
/// The main dashboard of Passary.
/// </summary>
public sealed partial class MainWindow : Window
{

    // Bulk header button hover effects
    private void BulkHeaderButton_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Senders that are not buttons, or buttons without a string Tag, are left unstyled.
        if (sender is not Button btn || btn.Tag is not string tag)
        {
            return;
        }

        if (tag == "delete")
        {
            btn.Background = new SolidColorBrush(Color.FromArgb(255, 239, 68, 68));
            btn.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }
        else
        {
            // Non-delete buttons get the shared hover surface brush and a foreground chosen by
            // tag; unknown tags fall back to white.
            btn.Background = (Brush)RootShell.Resources["SurfaceHover"];
            btn.Foreground = new SolidColorBrush(tag switch
            {
                "favorite" => Color.FromArgb(255, 250, 204, 21),
                "tag" => Color.FromArgb(255, 129, 140, 248),
                "move" => Color.FromArgb(255, 96, 165, 250),
                "restore" => Color.FromArgb(255, 110, 231, 183),
                _ => Color.FromArgb(255, 255, 255, 255),
            });
        }
    }

    private void BulkHeaderButton_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string tag)
        {
            return;
        }

        // An alpha of 0 makes the background transparent for every tag.
        btn.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
        btn.Foreground = tag switch
        {
            "delete" => new SolidColorBrush(Color.FromArgb(255, 248, 113, 113)),
            "restore" => (Brush)RootShell.Resources["Emerald"],
            _ => (Brush)RootShell.Resources["TextSecondary"],
        };
    }

    private async Task RunBulkMutationAsync(
        Func<string[], CoreEnvelope<SessionSummary>> mutate,
        string successStatus)
    {
        // With no session it returns silently and leaves the status text unchanged.
        if (sessionId is null)
        {
            return;
        }

        var ids = SelectedItemIds();
        if (ids.Length == 0)
        {
            StatusText.Text = "Select one or more items first.";
            return;
        }

        // The mutation runs synchronously; only the refresh that follows is awaited.
        var envelope = mutate(ids);
        if (!envelope.Ok)
        {
            // Uses a generic message when the envelope has no error text, and skips the refresh on
            // failure.
            StatusText.Text = envelope.Error ?? "Bulk action failed.";
            return;
        }

        // The success message goes to the refresh instead of being shown here.
        await RefreshVaultAsync(successStatus);
    }
}
