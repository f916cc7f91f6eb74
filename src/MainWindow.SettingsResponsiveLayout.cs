/*
 * Reshapes the settings page for the current width from one CalculateSettings plan, whose flags
 * each drive a group of grids. Each flag moves an action, badge or second field between a side
 * column in row 0 and a row below that starts at column 0. Three static helpers carry the repeated
 * header, form-field and card-action swaps, each pairing a zero-width column with an Auto row or
 * the reverse. The list rows are handled apart: a cached flag gates rebuilding three lists with
 * copied view models that carry a new row layout.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// Every targeted property is set from scratch on each call, so calling this again on resize
    /// fully replaces the previous arrangement.
    /// </summary>
    private void ApplyResponsiveSettingsLayout(double workspaceWidth)
    {
        var layout = ResponsiveWorkspaceLayout.CalculateSettings(workspaceWidth);

        SettingsPageTitleText.FontSize = layout.PageTitleFontSize;

        // These cards share the plan's uniform padding; a card left out of this array keeps the
        // padding its markup gives it.
        var sectionCards = new[]
        {
            SettingsVaultInfoCard,
            SettingsImportCard,
            SettingsSyncCard,
            SettingsDevicesCard,
            SettingsAutoLockCard,
            SettingsExtensionCard,
            SettingsEncryptionCard,
            SettingsWindowsHelloCard,
            SettingsDangerMaintenanceCard,
            RemoveKeyfileRiskCard
        };
        foreach (var card in sectionCards)
        {
            card.Padding = new Thickness(layout.CardPadding);
        }

        // With two columns, Bitwarden sits in row 0, column 1 and Google in row 1. With one
        // column, the second column closes, the third row opens, and the two buttons fall to rows
        // 1 and 2 of column 0.
        SettingsImportSecondColumnDefinition.Width = layout.UseTwoImportColumns
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        SettingsImportThirdRowDefinition.Height = layout.UseTwoImportColumns
            ? new GridLength(0)
            : GridLength.Auto;
        Grid.SetRow(SettingsBitwardenImportButton, layout.UseTwoImportColumns ? 0 : 1);
        Grid.SetColumn(SettingsBitwardenImportButton, layout.UseTwoImportColumns ? 1 : 0);
        Grid.SetRow(SettingsGoogleImportButton, layout.UseTwoImportColumns ? 1 : 2);
        Grid.SetColumn(SettingsGoogleImportButton, 0);
        SettingsImportGrid.ColumnSpacing = layout.UseTwoImportColumns ? 12 : 0;

        // Header status indicators move below the title when StackSectionHeaders is set, spanning
        // both columns and aligning left.
        PositionSettingsHeader(
            SettingsSyncHeaderGrid,
            SettingsSyncHeaderActionColumnDefinition,
            SettingsSyncHeaderActionRowDefinition,
            SettingsSyncHeaderStatusPanel,
            layout.StackSectionHeaders);
        PositionSettingsHeader(
            SettingsDevicesHeaderGrid,
            SettingsDevicesHeaderActionColumnDefinition,
            SettingsDevicesHeaderActionRowDefinition,
            SettingsDevicesHeaderStatusBadge,
            layout.StackSectionHeaders);
        PositionSettingsHeader(
            SettingsExtensionHeaderGrid,
            SettingsExtensionHeaderActionColumnDefinition,
            SettingsExtensionHeaderActionRowDefinition,
            ExtensionPairingStatusBadge,
            layout.StackSectionHeaders);

        // Action panels switch between a horizontal strip of left-aligned buttons and a vertical
        // stack of full-width buttons.
        ConfigureSettingsActionPanel(SettingsSyncAddActionsPanel, layout.StackActionRows);
        ConfigureSettingsActionPanel(DeviceEnrollmentActionsPanel, layout.StackActionRows);
        ConfigureSettingsActionPanel(ExtensionPairingActionsPanel, layout.StackActionRows);
        ConfigureSettingsActionPanel(WindowsHelloActionsPanel, layout.StackActionRows);
        // Unlike the grid swaps, this step rebuilds list items, so the helper runs it only when
        // the flag changes.
        ApplyResponsiveSettingsListRows(layout.StackListRows);

        // The flag is inverted because the helper takes useTwoColumns while the plan says when to
        // stack. With StackFormColumns true, the password, bucket, token and expiry fields move to
        // row 1, column 0.
        PositionSettingsSecondField(
            WebDavCredentialsGrid,
            WebDavCredentialsSecondColumnDefinition,
            WebDavCredentialsSecondRowDefinition,
            WebDavPasswordBox,
            !layout.StackFormColumns);
        PositionSettingsSecondField(
            S3LocationGrid,
            S3LocationSecondColumnDefinition,
            S3LocationSecondRowDefinition,
            S3BucketBox,
            !layout.StackFormColumns);
        PositionSettingsSecondField(
            S3SecretsGrid,
            S3SecretsSecondColumnDefinition,
            S3SecretsSecondRowDefinition,
            S3SessionTokenBox,
            !layout.StackFormColumns);
        PositionSettingsSecondField(
            DeviceEnrollmentReviewGrid,
            DeviceEnrollmentReviewSecondColumnDefinition,
            DeviceEnrollmentReviewSecondRowDefinition,
            DeviceEnrollmentExpiresPanel,
            !layout.StackFormColumns);

        // This is the same swap as PositionSettingsHeader, written inline. It also keeps the
        // text's TextAlignment in step with its HorizontalAlignment, which the helper does not
        // set.
        SettingsEncryptionAlgorithmValueColumnDefinition.Width = layout.StackFormColumns
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        SettingsEncryptionAlgorithmValueRowDefinition.Height = layout.StackFormColumns
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(SettingsEncryptionAlgorithmText, layout.StackFormColumns ? 1 : 0);
        Grid.SetColumn(SettingsEncryptionAlgorithmText, layout.StackFormColumns ? 0 : 1);
        Grid.SetColumnSpan(SettingsEncryptionAlgorithmText, layout.StackFormColumns ? 2 : 1);
        SettingsEncryptionAlgorithmText.HorizontalAlignment = layout.StackFormColumns
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;
        SettingsEncryptionAlgorithmText.TextAlignment = layout.StackFormColumns
            ? TextAlignment.Left
            : TextAlignment.Right;

        // The header helper is reused for form values here, so these follow StackFormColumns
        // rather than StackSectionHeaders.
        PositionSettingsHeader(
            SettingsVaultFormatGrid,
            SettingsVaultFormatValueColumnDefinition,
            SettingsVaultFormatValueRowDefinition,
            SettingsVaultFormatBadge,
            layout.StackFormColumns);
        PositionSettingsHeader(
            SettingsKeyfileProtectionGrid,
            SettingsKeyfileLearnMoreColumnDefinition,
            SettingsKeyfileLearnMoreRowDefinition,
            SettingsKeyfileLearnMoreButton,
            layout.StackFormColumns);

        // When action rows stack, the badge leaves its Auto column for a new Auto row, spanning
        // two columns and aligning left.
        AdvancedCryptoBadgeColumnDefinition.Width = layout.StackActionRows
            ? new GridLength(0)
            : GridLength.Auto;
        AdvancedCryptoBadgeRowDefinition.Height = layout.StackActionRows
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(AdvancedCryptoReadOnlyBadge, layout.StackActionRows ? 1 : 0);
        Grid.SetColumn(AdvancedCryptoReadOnlyBadge, layout.StackActionRows ? 0 : 1);
        Grid.SetColumnSpan(AdvancedCryptoReadOnlyBadge, layout.StackActionRows ? 2 : 1);
        AdvancedCryptoReadOnlyBadge.HorizontalAlignment = layout.StackActionRows
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;

        AddKeyfileBadgeColumnDefinition.Width = layout.StackActionRows
            ? new GridLength(0)
            : GridLength.Auto;
        AddKeyfileBadgeRowDefinition.Height = layout.StackActionRows
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(AddKeyfileRecommendedBadge, layout.StackActionRows ? 1 : 0);
        // Unlike the other badges, this one targets column 2 when side by side, and column 1
        // spanning two when stacked.
        Grid.SetColumn(AddKeyfileRecommendedBadge, layout.StackActionRows ? 1 : 2);
        Grid.SetColumnSpan(AddKeyfileRecommendedBadge, layout.StackActionRows ? 2 : 1);
        AddKeyfileRecommendedBadge.HorizontalAlignment = layout.StackActionRows
            ? HorizontalAlignment.Left
            : HorizontalAlignment.Right;

        // Rotate sits beside the other existing-keyfile action when two columns fit. Otherwise it
        // drops to row 1, column 0, and the 10 spacing is removed.
        ExistingKeyfileSecondColumnDefinition.Width = layout.UseTwoKeyfileActionColumns
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        ExistingKeyfileSecondRowDefinition.Height = layout.UseTwoKeyfileActionColumns
            ? new GridLength(0)
            : GridLength.Auto;
        Grid.SetRow(RotateKeyfileWizardButton, layout.UseTwoKeyfileActionColumns ? 0 : 1);
        Grid.SetColumn(RotateKeyfileWizardButton, layout.UseTwoKeyfileActionColumns ? 1 : 0);
        ExistingKeyfileActionsPanel.ColumnSpacing = layout.UseTwoKeyfileActionColumns ? 10 : 0;

        ChangePasswordCancelColumnDefinition.Width = layout.StackActionRows
            ? new GridLength(0)
            : GridLength.Auto;
        ChangePasswordCancelRowDefinition.Height = layout.StackActionRows
            ? GridLength.Auto
            : new GridLength(0);
        Grid.SetRow(CancelChangePasswordButton, layout.StackActionRows ? 1 : 0);
        Grid.SetColumn(CancelChangePasswordButton, layout.StackActionRows ? 0 : 1);
        // When stacked, Cancel stretches across its own row. Side by side, it keeps its natural
        // width in the Auto column with 16 spacing.
        CancelChangePasswordButton.HorizontalAlignment = layout.StackActionRows
            ? HorizontalAlignment.Stretch
            : HorizontalAlignment.Left;
        ChangePasswordActionsGrid.ColumnSpacing = layout.StackActionRows ? 0 : 16;

        SettingsDangerZone.CornerRadius = new CornerRadius(layout.DangerCornerRadius);
        SettingsDangerZone.Padding = new Thickness(
            layout.DangerHorizontalPadding,
            layout.DangerTopPadding,
            layout.DangerHorizontalPadding,
            layout.DangerBottomPadding);
        // Negative side margins equal to the side padding widen the zone's background outward
        // while its content keeps the same edges as the cards around it; for example, padding 24
        // with margin -24 nets zero inset.
        SettingsDangerZone.Margin = new Thickness(
            -layout.DangerHorizontalPadding,
            layout.DangerMarginTop,
            -layout.DangerHorizontalPadding,
            0);
        SettingsDangerStack.Spacing = layout.DangerCardSpacing;
        // The maintenance and remove-keyfile actions follow StackActionRows and stretch under
        // their text when stacked.
        PositionSettingsCardAction(
            SettingsDangerMaintenanceGrid,
            SettingsDangerMaintenanceActionColumnDefinition,
            SettingsDangerMaintenanceActionRowDefinition,
            ReencryptButton,
            layout.StackActionRows);
        PositionSettingsCardAction(
            SettingsRemoveKeyfileGrid,
            SettingsRemoveKeyfileActionColumnDefinition,
            SettingsRemoveKeyfileActionRowDefinition,
            RemoveKeyfileButton,
            layout.StackActionRows);
    }

    /// <summary>
    /// Rebuilds the sync adapter, device and extension pairing lists so each row carries the new
    /// ResponsiveSettingsListRowLayout. settingsStackListRows remembers the last choice between
    /// calls.
    /// </summary>
    private void ApplyResponsiveSettingsListRows(bool stack)
    {
        // Resizes that keep the same flag return here and leave the lists' items untouched.
        if (settingsStackListRows == stack)
        {
            return;
        }

        settingsStackListRows = stack;
        var rowLayout = new ResponsiveSettingsListRowLayout(stack);

        // The with expression copies each record with Layout replaced, and a fresh array is
        // assigned as the new source. A null or differently typed ItemsSource fails the pattern,
        // and that list is left alone.
        if (SyncAdaptersList.ItemsSource is IEnumerable<SyncAdapterViewModel> adapters)
        {
            SyncAdaptersList.ItemsSource = adapters
                .Select(adapter => adapter with { Layout = rowLayout })
                .ToArray();
        }

        if (EnrolledDevicesList.ItemsSource is IEnumerable<DeviceGrantViewModel> devices)
        {
            EnrolledDevicesList.ItemsSource = devices
                .Select(device => device with { Layout = rowLayout })
                .ToArray();
        }

        if (ExtensionPairingsList.ItemsSource is IEnumerable<BrowserExtensionPairingViewModel> pairings)
        {
            ExtensionPairingsList.ItemsSource = pairings
                .Select(pairing => pairing with { Layout = rowLayout })
                .ToArray();
        }
    }

    /// <summary>
    /// Moves a header's action element between an Auto side column in row 0 and an Auto row 1
    /// spanning both columns, using 12 column spacing or 10 row spacing.
    /// </summary>
    private static void PositionSettingsHeader(
        Grid grid,
        ColumnDefinition actionColumn,
        RowDefinition actionRow,
        FrameworkElement action,
        bool stack)
    {
        actionColumn.Width = stack ? new GridLength(0) : GridLength.Auto;
        actionRow.Height = stack ? GridLength.Auto : new GridLength(0);
        grid.ColumnSpacing = stack ? 0 : 12;
        grid.RowSpacing = stack ? 10 : 0;
        Grid.SetRow(action, stack ? 1 : 0);
        Grid.SetColumn(action, stack ? 0 : 1);
        Grid.SetColumnSpan(action, stack ? 2 : 1);
        action.HorizontalAlignment = stack ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    /// <summary>
    /// Only Button children are realigned; other children keep their own alignment while the
    /// panel's orientation changes.
    /// </summary>
    private static void ConfigureSettingsActionPanel(StackPanel panel, bool stack)
    {
        panel.Orientation = stack ? Orientation.Vertical : Orientation.Horizontal;
        foreach (var button in panel.Children.OfType<Button>())
        {
            button.HorizontalAlignment = stack ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        }
    }

    /// <summary>
    /// Places a second form field beside the first in a star column with 10 spacing, or beneath it
    /// in row 1 of column 0 when one column is used.
    /// </summary>
    private static void PositionSettingsSecondField(
        Grid grid,
        ColumnDefinition secondColumn,
        RowDefinition secondRow,
        FrameworkElement secondField,
        bool useTwoColumns)
    {
        secondColumn.Width = useTwoColumns
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        secondRow.Height = useTwoColumns ? new GridLength(0) : GridLength.Auto;
        grid.ColumnSpacing = useTwoColumns ? 10 : 0;
        grid.RowSpacing = useTwoColumns ? 0 : 10;
        Grid.SetRow(secondField, useTwoColumns ? 0 : 1);
        Grid.SetColumn(secondField, useTwoColumns ? 1 : 0);
    }

    /// <summary>
    /// Works like PositionSettingsHeader, but with wider 20/12 spacing and no column-span change.
    /// When stacked, the action stretches rather than aligning left.
    /// </summary>
    private static void PositionSettingsCardAction(
        Grid grid,
        ColumnDefinition actionColumn,
        RowDefinition actionRow,
        FrameworkElement action,
        bool stack)
    {
        actionColumn.Width = stack ? new GridLength(0) : GridLength.Auto;
        actionRow.Height = stack ? GridLength.Auto : new GridLength(0);
        grid.ColumnSpacing = stack ? 0 : 20;
        grid.RowSpacing = stack ? 12 : 0;
        Grid.SetRow(action, stack ? 1 : 0);
        Grid.SetColumn(action, stack ? 0 : 1);
        action.HorizontalAlignment = stack ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
    }
}
