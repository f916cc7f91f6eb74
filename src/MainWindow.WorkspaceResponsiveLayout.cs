/*
 * Reflows the main window's credential, recent-vault, editor, security and recovery views to fit
 * the current width by switching each group of controls between a side-by-side and a stacked
 * arrangement. ApplyResponsiveWorkspaceLayout is the entry point: it asks
 * ResponsiveWorkspaceLayout for computed values, writes them onto named controls, and then calls
 * the per-section methods in a fixed order. A grid is usually stacked by setting its second column
 * to zero width, giving a hidden row Auto height, and moving the second element to row 1, column
 * 0; side-by-side mode reverses each of these settings. The methods only set properties. Their
 * results also depend on the fields createVaultMode, recentVaults and activeItemType, and on
 * SecurityScoreFrame's visibility at the time of the call.
 */
using System;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Security.Credentials.UI;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow
{
    private void ApplyResponsiveCredentialLayout(bool stackActions)
    {
        // The keyfile buttons stack only while creating a vault. When unlocking there is no
        // Generate button column, so Choose stays on row 0 even if stackActions is true.
        var stackChoiceActions = stackActions && createVaultMode;
        CredentialKeyfileChoiceGrid.ColumnSpacing = stackChoiceActions ? 0 : 8;
        CredentialKeyfileChoiceGrid.RowSpacing = stackChoiceActions ? 8 : 0;
        CredentialKeyfileSecondaryRowDefinition.Height = stackChoiceActions
            ? GridLength.Auto
            : new GridLength(0);
        GenerateKeyfileColumn.Width = createVaultMode ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // The Choose column collapses only when creating a vault with stacked buttons, because
        // Choose then moves under Generate into column 0. For example, createVaultMode=true with
        // stacking gives a Generate column of one star, a Choose column of 0, and Choose at row 1,
        // column 0. With createVaultMode=false, Generate's column is 0 wide and Choose spans both
        // columns from column 0, so it fills the grid.
        ChooseKeyfileColumn.Width = !createVaultMode || !stackChoiceActions
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        Grid.SetColumn(GenerateKeyfileButton, 0);
        Grid.SetRow(GenerateKeyfileButton, 0);
        Grid.SetColumn(ChooseKeyfileButton, stackChoiceActions || !createVaultMode ? 0 : 1);
        Grid.SetRow(ChooseKeyfileButton, stackChoiceActions ? 1 : 0);
        Grid.SetColumnSpan(ChooseKeyfileButton, createVaultMode ? 1 : 2);

        // The device-access row stacks whenever stackActions is set, whatever the vault mode. The
        // request button drops below the unlock button while its column collapses to zero.
        DeviceAccessSecondaryGrid.ColumnSpacing = stackActions ? 0 : 10;
        DeviceAccessSecondaryGrid.RowSpacing = stackActions ? 4 : 0;
        DeviceAccessSecondaryRowDefinition.Height = stackActions ? GridLength.Auto : new GridLength(0);
        DeviceAccessPrimaryColumnDefinition.Width = new GridLength(1, GridUnitType.Star);
        DeviceAccessSecondaryColumnDefinition.Width = stackActions
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(EnrolledDeviceUnlockButton, 0);
        Grid.SetRow(EnrolledDeviceUnlockButton, 0);
        Grid.SetColumn(RequestDeviceAccessButton, stackActions ? 0 : 1);
        Grid.SetRow(RequestDeviceAccessButton, stackActions ? 1 : 0);
        // Both badges are hidden in the stacked layout and shown again side by side.
        DeviceAccessTrustBadge.Visibility = stackActions ? Visibility.Collapsed : Visibility.Visible;
        WindowsHelloFastBadge.Visibility = stackActions ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sizes the empty-list placeholder and each recent vault entry from the locked card's inner
    /// width, falling back to the given width when no usable card width is set.
    /// </summary>
    private void ApplyRecentVaultCardWidth(double width)
    {
        // A NaN Width (auto-sized) or a width not larger than the horizontal padding falls back to
        // the given width. Example: Width 480 with 24 padding on each side gives 432.
        var cardInnerWidth = double.IsFinite(LockedCard.Width) && LockedCard.Width > LockedCard.Padding.Left + LockedCard.Padding.Right
            ? LockedCard.Width - LockedCard.Padding.Left - LockedCard.Padding.Right
            : width;
        // With the 432 example the placeholder becomes 420. Math.Max keeps it at least 1 wide when
        // the inner width is 12 or less.
        NoRecentVaultsPanel.Width = Math.Max(1, cardInnerWidth - 12);

        // A single recent vault gets the card's full inner width; with several vaults, each entry
        // gets the width passed in. An empty recentVaults leaves only the placeholder sized.
        var cardWidth = recentVaults.Length == 1 ? cardInnerWidth : width;
        foreach (var entry in recentVaults)
        {
            entry.CardWidth = cardWidth;
        }
    }

    /// <summary>
    /// Reapplies every responsive section for the given workspace size. Each call sets all
    /// properties in both branches, so it can be repeated freely as the size changes.
    /// </summary>
    private void ApplyResponsiveWorkspaceLayout(double width, double height)
    {
        // NaN, infinite, zero or negative widths return early and leave the current layout
        // untouched. Height is not checked here.
        if (!double.IsFinite(width) || width <= 0)
        {
            return;
        }

        // This one calculation feeds the entries header, entries table, editor padding, page
        // padding and constrained content. The other Calculate* helpers take the raw width.
        var workspace = ResponsiveWorkspaceLayout.Calculate(width);
        ApplyResponsiveEntriesHeader(workspace);
        ApplyResponsiveBulkActions(ResponsiveWorkspaceLayout.CalculateBulkActions(width));
        ApplyResponsiveEditorFormLayout(ResponsiveWorkspaceLayout.CalculateEditorForm(width));
        ApplyResponsiveEntriesTable(workspace);

        EditorWorkspaceScroll.Padding = new Thickness(
            workspace.EditorHorizontalPadding,
            workspace.EditorTopPadding,
            workspace.EditorHorizontalPadding,
            workspace.EditorBottomPadding);
        ApplyConstrainedContent(EditorWorkspaceGrid, workspace.EditorContent);
        EditorWorkspaceGrid.ColumnSpacing = workspace.EditorColumnSpacing;

        // When the rail stacks, its column goes to zero and the side column moves below the editor
        // with a 24 top margin. The else branch restores the column width, position and margin, so
        // switching back fully undoes stacking.
        if (workspace.StackEditorRail)
        {
            EditorRailColumnDefinition.Width = new GridLength(0);
            Grid.SetRow(EditorSideColumn, 1);
            Grid.SetColumn(EditorSideColumn, 0);
            EditorSideColumn.Margin = new Thickness(0, 24, 0, 0);
        }
        else
        {
            EditorRailColumnDefinition.Width = new GridLength(workspace.EditorRailWidth);
            Grid.SetRow(EditorSideColumn, 0);
            Grid.SetColumn(EditorSideColumn, 1);
            EditorSideColumn.Margin = new Thickness(0);
        }

        // The security, settings and recovery pages share one uniform padding value.
        var pagePadding = new Thickness(workspace.PagePadding);
        SecuritySection.Padding = pagePadding;
        SettingsSection.Padding = pagePadding;
        RecoverySection.Padding = pagePadding;
        ApplyConstrainedContent(SecurityContentStack, workspace.SecurityContent);
        ApplyConstrainedContent(SettingsContentStack, workspace.SettingsContent);
        ApplyConstrainedContent(RecoveryContentStack, workspace.RecoveryContent);

        ApplyResponsiveSecurityLayout(width);
        ApplyResponsiveRecoveryLayout(width);
        ApplyResponsiveSettingsLayout(width);
        // activeItemType is read at call time, so the typed-collection layout matches whichever
        // item type is active when this method runs.
        ApplyResponsiveTypedCollectionContentLayout(width, activeItemType);
        ApplyResponsiveTypedCollectionRows(width);
        ApplyResponsiveTypedCollectionGrid(
            width,
            ResponsiveWorkspaceLayout.CalculateTypedCollectionContent(width, activeItemType));
        ApplyResponsiveNoteWorkspace(width, height);
        ApplyResponsiveItemTypePicker(width);
        ApplyResponsiveModalLayout(width, height);
    }

    /// <summary>
    /// Applies the security page layout for the given width, covering the overview card, the four
    /// metric cards, the breach-check action and the main panel split.
    /// </summary>
    private void ApplyResponsiveSecurityLayout(double workspaceWidth)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateSecurity(workspaceWidth);
        // Read from the frame's current visibility, so the spacing below depends on whether
        // results were already shown before this call.
        var resultsVisible = SecurityScoreFrame.Visibility == Visibility.Visible;

        SecurityPageTitleText.FontSize = layout.PageTitleFontSize;
        SecurityOverviewCard.Padding = new Thickness(layout.OverviewPadding);
        var metricCardPadding = new Thickness(layout.CardPadding);
        CompromiseMetricContent.Margin = metricCardPadding;
        PasswordRiskMetricContent.Margin = metricCardPadding;
        HardeningMetricContent.Margin = metricCardPadding;
        CleanupMetricContent.Margin = metricCardPadding;
        SecurityBreachCheckCard.Padding = metricCardPadding;
        SecurityProtectionCard.Padding = metricCardPadding;
        SecurityIssuesHeader.Padding = new Thickness(layout.IssuesHeaderPadding);
        SecurityDetectionCard.Padding = metricCardPadding;
        SecurityBackButton.HorizontalAlignment = layout.StretchBackAction ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

        SecurityOverviewLayoutGrid.RowSpacing = resultsVisible && layout.StackOverview ? 20 : 0;
        SecurityOverviewScoreColumnDefinition.Width = layout.StackOverview ? new GridLength(0) : GridLength.Auto;
        SecurityOverviewScoreRowDefinition.Height = layout.StackOverview ? GridLength.Auto : new GridLength(0);
        Grid.SetRow(SecurityScoreFrame, layout.StackOverview ? 1 : 0);
        Grid.SetColumn(SecurityScoreFrame, layout.StackOverview ? 0 : 2);
        Grid.SetColumnSpan(SecurityScoreFrame, layout.StackOverview ? 3 : 1);
        // The direct cast throws if the "Border" resource is not a Brush.
        SecurityScoreFrame.BorderBrush = (Brush)RootShell.Resources["Border"];
        // When stacked, the score sits under the overview and spans all three columns, separated
        // by a top rule and 16 of padding. Side by side, it sits right-aligned in column 2 with no
        // rule.
        SecurityScoreFrame.BorderThickness = layout.StackOverview
            ? new Thickness(0, 1, 0, 0)
            : new Thickness(0);
        SecurityScoreFrame.Padding = layout.StackOverview
            ? new Thickness(0, 16, 0, 0)
            : new Thickness(0);
        SecurityScoreFrame.HorizontalAlignment = layout.StackOverview ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        SecurityScorePanel.HorizontalAlignment = layout.StackOverview ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        SecurityScoreLine.HorizontalAlignment = layout.StackOverview ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        SecurityHealthStatusText.HorizontalAlignment = layout.StackOverview ? HorizontalAlignment.Left : HorizontalAlignment.Right;

        // The second action column has three states. It is 0 when the actions stack (the generator
        // button moves to row 1), one star when stretched, and Auto otherwise.
        SecurityOverviewSecondActionColumnDefinition.Width = layout.StackOverviewActions
            ? new GridLength(0)
            : layout.StretchOverviewActions ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        SecurityOverviewFirstActionColumnDefinition.Width = layout.StretchOverviewActions
            ? new GridLength(1, GridUnitType.Star)
            : GridLength.Auto;
        SecurityOverviewSecondActionRowDefinition.Height = layout.StackOverviewActions ? GridLength.Auto : new GridLength(0);
        SecurityOverviewActionsPanel.HorizontalAlignment = layout.StretchOverviewActions ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        SecurityOverviewActionsPanel.Margin = resultsVisible && !layout.StackOverview
            ? new Thickness(0, 20, 0, 0)
            : new Thickness(0);
        Grid.SetRow(SecurityOpenGeneratorButton, layout.StackOverviewActions ? 1 : 0);
        Grid.SetColumn(SecurityOpenGeneratorButton, layout.StackOverviewActions ? 0 : 1);

        // In two-column mode the cards form a 2x2 grid: Compromise at (0,0), PasswordRisk at
        // (0,1), Hardening at (1,0), Cleanup at (1,1), and rows 3 and 4 collapse. Otherwise all
        // four stack in column 0, rows 0 to 3.
        SecurityMetricSecondColumnDefinition.Width = layout.UseTwoMetricColumns
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        SecurityMetricThirdRowDefinition.Height = layout.UseTwoMetricColumns ? new GridLength(0) : GridLength.Auto;
        SecurityMetricFourthRowDefinition.Height = layout.UseTwoMetricColumns ? new GridLength(0) : GridLength.Auto;
        SecurityMetricGrid.ColumnSpacing = layout.UseTwoMetricColumns ? layout.MetricGap : 0;
        // Vertical gaps come from bottom margins rather than row spacing. In the 2x2 grid only the
        // first-row cards get MetricGap; in a single column every card except Cleanup gets it.
        PositionSecurityMetricCard(CompromiseMetricCard, 0, 0, layout.MetricGap);
        PositionSecurityMetricCard(PasswordRiskMetricCard, layout.UseTwoMetricColumns ? 0 : 1, layout.UseTwoMetricColumns ? 1 : 0, layout.MetricGap);
        PositionSecurityMetricCard(HardeningMetricCard, layout.UseTwoMetricColumns ? 1 : 2, 0, layout.UseTwoMetricColumns ? 0 : layout.MetricGap);
        PositionSecurityMetricCard(CleanupMetricCard, layout.UseTwoMetricColumns ? 1 : 3, layout.UseTwoMetricColumns ? 1 : 0, 0);

        BreachCheckActionPanel.Orientation = layout.StackBreachAction ? Orientation.Vertical : Orientation.Horizontal;
        RunBreachCheckButton.HorizontalAlignment = layout.StackBreachAction ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

        // Side by side, the protection panel takes a fixed 330 and the issues panel takes the
        // rest. Stacked, protection takes the full width and the actions card moves below it with
        // a 24 top margin.
        SecurityProtectionColumnDefinition.Width = layout.StackMainPanels ? new GridLength(1, GridUnitType.Star) : new GridLength(330);
        SecurityIssuesColumnDefinition.Width = layout.StackMainPanels ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        SecurityIssuesRowDefinition.Height = layout.StackMainPanels ? GridLength.Auto : new GridLength(0);
        SecurityMainGrid.ColumnSpacing = layout.StackMainPanels ? 0 : 24;
        Grid.SetRow(SecurityActionsCard, layout.StackMainPanels ? 1 : 0);
        Grid.SetColumn(SecurityActionsCard, layout.StackMainPanels ? 0 : 1);
        SecurityActionsCard.Margin = layout.StackMainPanels ? new Thickness(0, 24, 0, 0) : new Thickness(0);
    }

    /// <summary>
    /// Sets the card's row and column and replaces its whole margin, so only the bottom margin is
    /// ever non-zero.
    /// </summary>
    private static void PositionSecurityMetricCard(FrameworkElement card, int row, int column, double bottomMargin)
    {
        Grid.SetRow(card, row);
        Grid.SetColumn(card, column);
        card.Margin = new Thickness(0, 0, 0, bottomMargin);
    }

    /// <summary>
    /// Applies the recovery page layout for the given width, covering the header, primary panels,
    /// snapshot header, snapshot credential controls and credential fields.
    /// </summary>
    private void ApplyResponsiveRecoveryLayout(double workspaceWidth)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateRecovery(workspaceWidth);

        RecoveryPageTitleText.FontSize = layout.PageTitleFontSize;

        RecoveryHeaderGrid.ColumnSpacing = layout.StackHeader ? 0 : 24;
        RecoveryHeaderGrid.RowSpacing = layout.StackHeader ? 24 : 0;
        // The header grid is reached by index, so it needs at least two column and two row
        // definitions or these lines throw.
        RecoveryHeaderGrid.ColumnDefinitions[1].Width = layout.StackHeader
            ? new GridLength(0)
            : GridLength.Auto;
        RecoveryHeaderGrid.RowDefinitions[1].Height = layout.StackHeader ? GridLength.Auto : new GridLength(0);
        Grid.SetRow(RecoveryHeaderActionsPanel, layout.StackHeader ? 1 : 0);
        Grid.SetColumn(RecoveryHeaderActionsPanel, layout.StackHeader ? 0 : 1);
        Grid.SetColumnSpan(RecoveryHeaderActionsPanel, layout.StackHeader ? 2 : 1);
        RecoveryHeaderActionsPanel.HorizontalAlignment = layout.StackHeader
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Right;

        RecoveryPrimarySecondColumnDefinition.Width = layout.StackPrimaryPanels
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        RecoveryPrimarySecondRowDefinition.Height = layout.StackPrimaryPanels ? GridLength.Auto : new GridLength(0);
        RecoveryPrimaryGrid.ColumnSpacing = layout.StackPrimaryPanels ? 0 : layout.PrimaryPanelGap;
        RecoveryPrimaryGrid.RowSpacing = layout.StackPrimaryPanels ? layout.PrimaryPanelGap : 0;
        Grid.SetRow(RecoveryBackupCard, layout.StackPrimaryPanels ? 1 : 0);
        Grid.SetColumn(RecoveryBackupCard, layout.StackPrimaryPanels ? 0 : 1);

        RecoverySnapshotsHeaderSecondColumnDefinition.Width = layout.StackSnapshotHeader
            ? new GridLength(0)
            : GridLength.Auto;
        RecoverySnapshotsHeaderSecondRowDefinition.Height = layout.StackSnapshotHeader
            ? GridLength.Auto
            : new GridLength(0);
        RecoverySnapshotsHeaderGrid.ColumnSpacing = layout.StackSnapshotHeader ? 0 : 24;
        RecoverySnapshotsHeaderGrid.RowSpacing = layout.StackSnapshotHeader ? 12 : 0;
        Grid.SetRow(RecoverySnapshotCredentialsGrid, layout.StackSnapshotHeader ? 1 : 0);
        Grid.SetColumn(RecoverySnapshotCredentialsGrid, layout.StackSnapshotHeader ? 0 : 1);
        Grid.SetColumnSpan(RecoverySnapshotCredentialsGrid, layout.StackSnapshotHeader ? 2 : 1);
        RecoverySnapshotCredentialsGrid.HorizontalAlignment = layout.StackSnapshotHeader
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Right;
        // NaN lets the grid size itself while stacked. Side by side, the width is 55% of the
        // workspace clamped to 360–640. For example, 1000 gives 550, 500 gives 275 (raised to
        // 360), and 1400 gives 770 (capped at 640).
        RecoverySnapshotCredentialsGrid.Width = layout.StackSnapshotHeader
            ? double.NaN
            : Math.Min(640, Math.Max(360, workspaceWidth * 0.55));

        // When the snapshot credentials stack, the keyfile button goes to row 1 and the clear
        // button to row 2, both stretched in column 0. Otherwise they sit on row 0 in columns 1
        // and 2, aligned left.
        RecoverySnapshotKeyfileButtonColumnDefinition.Width = layout.StackSnapshotCredentials
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        RecoverySnapshotClearColumnDefinition.Width = layout.StackSnapshotCredentials
            ? new GridLength(0)
            : GridLength.Auto;
        RecoverySnapshotCredentialSecondRowDefinition.Height = layout.StackSnapshotCredentials
            ? GridLength.Auto
            : new GridLength(0);
        RecoverySnapshotCredentialThirdRowDefinition.Height = layout.StackSnapshotCredentials
            ? GridLength.Auto
            : new GridLength(0);
        // Uses as rather than a cast, so a missing or non-Brush resource sets a null background
        // instead of throwing.
        RecoverySnapshotCredentialsGrid.Background = layout.StackSnapshotCredentials
            ? RootShell.Resources["Panel"] as Brush
            : RootShell.Resources["Chrome"] as Brush;
        RecoverySnapshotCredentialsGrid.ColumnSpacing = layout.StackSnapshotCredentials ? 0 : 10;
        RecoverySnapshotCredentialsGrid.RowSpacing = layout.StackSnapshotCredentials ? 8 : 0;
        PositionRecoverySnapshotCredential(
            ChooseRecoverySnapshotKeyfileButton,
            layout.StackSnapshotCredentials ? 1 : 0,
            layout.StackSnapshotCredentials ? 0 : 1,
            layout.StackSnapshotCredentials);
        PositionRecoverySnapshotCredential(
            ClearRecoverySnapshotKeyfileButton,
            layout.StackSnapshotCredentials ? 2 : 0,
            layout.StackSnapshotCredentials ? 0 : 2,
            layout.StackSnapshotCredentials);

        // In the stacked layout the keyfile field moves below the other field, and 12 of spacing
        // switches from columns to rows.
        RecoveryCredentialFieldsSecondColumnDefinition.Width = layout.StackCredentialRecovery
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        RecoveryCredentialFieldsSecondRowDefinition.Height = layout.StackCredentialRecovery
            ? GridLength.Auto
            : new GridLength(0);
        RecoveryCredentialFieldsGrid.ColumnSpacing = layout.StackCredentialRecovery ? 0 : 12;
        RecoveryCredentialFieldsGrid.RowSpacing = layout.StackCredentialRecovery ? 12 : 0;
        Grid.SetRow(RecoveryCredentialKeyfileField, layout.StackCredentialRecovery ? 1 : 0);
        Grid.SetColumn(RecoveryCredentialKeyfileField, layout.StackCredentialRecovery ? 0 : 1);
    }

    /// <summary>
    /// Moves a snapshot credential control to a grid cell and stretches it only in the stacked
    /// layout.
    /// </summary>
    private static void PositionRecoverySnapshotCredential(FrameworkElement control, int row, int column, bool stretch)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        control.HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
    }
}
