/*
 * Sizes the note workspace from both dimensions: CalculateNoteWorkspace gives a height and a
 * ShowEditor flag. The flag switches between a 280-wide list beside a star-sized editor, and a
 * full-width list whose editor is collapsed and replaced by a compact edit button.
 */
using Microsoft.UI.Xaml;

namespace WelleZo;

public sealed partial class MainWindow
{
    private void ApplyResponsiveNoteWorkspace(double workspaceWidth, double workspaceHeight)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateNoteWorkspace(
            workspaceWidth,
            workspaceHeight);
        NoteWorkspacePanel.Height = layout.Height;
        NoteWorkspaceListColumnDefinition.Width = layout.ShowEditor
            ? new GridLength(280)
            : new GridLength(1, GridUnitType.Star);
        NoteWorkspaceEditorColumnDefinition.Width = layout.ShowEditor
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        NoteWorkspaceEditorPane.Visibility = layout.ShowEditor
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Square right corners let the list meet the editor pane flush.
        NoteWorkspaceListPane.CornerRadius = layout.ShowEditor
            ? new CornerRadius(10, 0, 0, 10)
            : new CornerRadius(10);
        NoteWorkspaceCompactEditButton.Visibility = layout.ShowEditor
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
