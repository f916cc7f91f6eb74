/*
 * Turns window, viewport or workspace sizes into immutable layout plans by comparing them against
 * the breakpoint and size constants below. The class holds no state apart from constants, so the
 * results depend only on the arguments. Every internal method rejects NaN, infinite, zero or
 * negative sizes with ArgumentOutOfRangeException before it computes anything. Several methods
 * share helpers: Calculate takes its typed-collection values from CalculateTypedCollectionContent,
 * CalculateNoteWorkspace builds on both of those, and the private Constrain helper caps a content
 * width and works out how much spare width each side gets.
 */
using System;

namespace WelleZo;

/// <summary>
/// Settings-page plan produced by CalculateSettings, which fills these fields by position, so
/// reordering them silently swaps values. The Stack flags are true on narrow widths, and the two
/// UseTwo flags turn on at 512 and above.
/// </summary>
internal readonly record struct ResponsiveSettingsLayoutPlan(
    bool StackSectionHeaders,
    bool StackFormColumns,
    bool StackActionRows,
    bool StackListRows,
    bool UseTwoImportColumns,
    bool UseTwoKeyfileActionColumns,
    double PageTitleFontSize,
    double CardPadding,
    double DangerHorizontalPadding,
    double DangerMarginTop,
    double DangerTopPadding,
    double DangerBottomPadding,
    double DangerCardSpacing,
    double DangerCornerRadius);

/// <summary>
/// Breakpoints are compared with &gt;= to enable a wider layout, or with &lt; to enable the narrow
/// one. A width exactly on a breakpoint therefore counts as the wider layout.
/// </summary>
internal static class ResponsiveWorkspaceLayout
{
    /// <summary>
    /// Minimum window size in device-independent units; MinimumWindowPixels scales it to physical
    /// pixels.
    /// </summary>
    internal const double MinimumWindowWidth = 860;
    internal const double MinimumWindowHeight = 560;
    internal const double EditorRailBreakpoint = 768;
    internal const double EditorWideGapBreakpoint = 1024;
    internal const double EditorMaximumWidth = 1280;
    internal const double SecurityMaximumWidth = 1152;
    internal const double SettingsMaximumWidth = 896;
    internal const double RecoveryMaximumWidth = 1152;
    internal const double TypedCollectionMaximumWidth = 1472;
    internal const double IdentityCollectionMaximumWidth = 1152;
    internal const double WifiCollectionMaximumWidth = 896;
    /// <summary>
    /// Subtracted from the available width in Constrain and CalculateLocked, so content never
    /// reaches under a vertical scroll bar.
    /// </summary>
    internal const double ScrollBarReserve = 18;
    internal const double EntriesLabelBreakpoint = 384;
    internal const double EntriesDensityBreakpoint = 512;
    internal const double EntriesInlineHeaderBreakpoint = 1024;
    internal const double EntriesUrlColumnBreakpoint = 512;
    internal const double EntriesTagsColumnBreakpoint = 768;
    internal const double EntriesSecurityColumnBreakpoint = 1024;
    internal const double LockedDesktopBreakpoint = 1024;
    internal const double LockedCardMaximumWidth = 576;
    internal const double LockedCompactCardMaximumWidth = 448;
    internal const double ModalInset = 16;
    internal const double SmallModalMaximumWidth = 448;
    internal const double TotpModalMaximumWidth = 512;
    internal const double MediumModalMaximumWidth = 672;
    internal const double LargeModalMaximumWidth = 896;
    internal const double OrganizeModalMaximumHeight = 638;
    internal const double OrganizeModalChromeHeight = 88;
    internal const double OrganizeTwoPaneBreakpoint = 512;
    internal const double TotpModalMaximumHeight = 760;
    internal const double TagIconPickerMaximumHeight = 588;
    internal const double CryptoWizardMaximumHeight = 720;
    internal const double CanonicalModalMaximumHeight = 840;
    internal const double BulkMoveModalMaximumHeight = 720;
    internal const double BulkTagModalMaximumHeight = 650;
    internal const double PaymentCardTwoColumnBreakpoint = 512;
    internal const double PaymentCardThreeColumnBreakpoint = 1280;
    internal const double SshTwoColumnBreakpoint = 1024;
    internal const double TypedCollectionWideRowsBreakpoint = 384;
    internal const double NoteWorkspaceEditorBreakpoint = 768;
    internal const double NoteWorkspaceMinimumHeight = 480;
    internal const double ItemTypePickerLargeTitleBreakpoint = 384;
    internal const double ItemTypePickerTwoColumnBreakpoint = 768;
    internal const double SecuritySmallBreakpoint = 384;
    internal const double SecurityMediumBreakpoint = 512;
    internal const double SecurityLargeBreakpoint = 768;
    internal const double RecoverySmallBreakpoint = 384;
    internal const double RecoveryLargeBreakpoint = 768;
    internal const double SettingsSmallBreakpoint = 384;
    internal const double SettingsMediumBreakpoint = 512;
    internal const double SettingsLargeBreakpoint = 768;
    internal const double TypedCollectionSelectionBarHeight = 36;
    internal const double PaymentCardGap = 16;
    internal const double SshGap = 12;
    /// <summary>
    /// Payment-card tiles are width / 1.6 tall, floored at PaymentCardMinimumHeight. A 400-wide
    /// tile gets a height of 250, while a 280-wide tile computes 175 and is raised to 192.
    /// </summary>
    internal const double PaymentCardAspectRatio = 1.6;
    internal const double PaymentCardMinimumHeight = 192;
    internal const double SshTileHeight = 182;

    /// <summary>
    /// Rounding up means a fractional scaled size never makes the window smaller than the minimum.
    /// At scale 1.5 the result is (1290, 840).
    /// </summary>
    internal static (int Width, int Height) MinimumWindowPixels(double rasterizationScale)
    {
        if (!double.IsFinite(rasterizationScale) || rasterizationScale <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rasterizationScale));
        }

        return (
            (int)Math.Ceiling(MinimumWindowWidth * rasterizationScale),
            (int)Math.Ceiling(MinimumWindowHeight * rasterizationScale));
    }

    /// <summary>
    /// Builds the main workspace plan from a single width. The constructor arguments are
    /// positional, so their order must match the plan type's parameter list.
    /// </summary>
    internal static ResponsiveWorkspaceLayoutPlan Calculate(double viewportWidth)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "The workspace width must be a positive finite value.");
        }

        // Below 768 the workspace is compact, and the locked-editor values below collapse to zero
        // gap and zero minimum width.
        var compactWorkspace = viewportWidth < EditorRailBreakpoint;
        var stackTimeControls = viewportWidth < EditorWideGapBreakpoint;
        var stackPlainCopyControls = viewportWidth < EntriesLabelBreakpoint;
        var showLabeledCopyControls = viewportWidth >= EntriesDensityBreakpoint;
        var showCountAndSort = viewportWidth >= EntriesLabelBreakpoint;
        var showUrlColumn = viewportWidth >= EntriesUrlColumnBreakpoint;
        var showTagsColumn = viewportWidth >= EntriesTagsColumnBreakpoint;
        var showSecurityColumn = viewportWidth >= EntriesSecurityColumnBreakpoint;
        var entriesColumnSpacing = showUrlColumn ? 24d : 16d;
        // This uses three bands: under 384 gives 148, from 384 up to 1023 gives 106, and 1024 and
        // above gives 58.
        var entriesHeaderLabelWidth = viewportWidth < EntriesLabelBreakpoint
            ? 148d
            : viewportWidth < EntriesInlineHeaderBreakpoint
                ? 106d
                : 58d;
        var entriesHorizontalPadding = viewportWidth < EntriesLabelBreakpoint
            ? 16d
            : viewportWidth < EditorRailBreakpoint
                ? 24d
                : 32d;
        var entriesRowsSpacing = 20d;
        var lockedHorizontalPadding = compactWorkspace ? 24d : 32d;
        // Compact widths get no gap. Otherwise the gap is 20 below 1024 and 28 from 1024 up.
        var lockedEditorGap = compactWorkspace ? 0d : (viewportWidth < EditorWideGapBreakpoint ? 20d : 28d);
        var lockedEditorMinimumWidth = compactWorkspace ? 0d : 320d;
        var settingsInnerHorizontalPadding = viewportWidth < EntriesLabelBreakpoint
            ? 16d
            : viewportWidth < EditorRailBreakpoint
                ? 24d
                : 32d;
        // A null type makes the content cap TypedCollectionMaximumWidth (1472), with padding of 16
        // or 24 and 20 above and below.
        var typedCollectionContent = CalculateTypedCollectionContent(viewportWidth, null);

        // The Constrain calls subtract the padding on both sides plus the scroll reserve. At width
        // 1600 with padding 32, the available width is 1518, which is capped at 1280, leaving a
        // margin of 119. The settings layout keeps its capped width, but its left margin is forced
        // to 0 instead of half the spare width.
        return new ResponsiveWorkspaceLayoutPlan(
            stackTimeControls,
            stackPlainCopyControls,
            showLabeledCopyControls,
            showCountAndSort,
            entriesHeaderLabelWidth,
            showUrlColumn,
            showTagsColumn,
            showSecurityColumn,
            entriesColumnSpacing,
            compactWorkspace,
            entriesHorizontalPadding,
            entriesRowsSpacing,
            lockedHorizontalPadding,
            lockedEditorGap,
            lockedEditorMinimumWidth,
            Constrain(viewportWidth, entriesHorizontalPadding, entriesHorizontalPadding, EditorMaximumWidth),
            settingsInnerHorizontalPadding,
            Constrain(viewportWidth, settingsInnerHorizontalPadding, settingsInnerHorizontalPadding, SecurityMaximumWidth),
            Constrain(viewportWidth, settingsInnerHorizontalPadding, settingsInnerHorizontalPadding, SettingsMaximumWidth) with
            {
                LeftMargin = 0,
            },
            Constrain(viewportWidth, settingsInnerHorizontalPadding, settingsInnerHorizontalPadding, RecoveryMaximumWidth),
            typedCollectionContent.HorizontalPadding,
            typedCollectionContent.TopPadding,
            typedCollectionContent.BottomPadding,
            typedCollectionContent.Content);
    }

    /// <summary>
    /// Desktop widths of 1024 and above split the locked shell 5:7, and the card sits in the 7-part
    /// panel. At 1200 the panel is 700 and the available width is 586, so the card is 576 and two
    /// provider columns are 248 each.
    /// </summary>
    internal static ResponsiveLockedLayoutPlan CalculateLocked(double viewportWidth)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "The locked-shell width must be a positive finite value.");
        }

        var desktopSplit = viewportWidth >= LockedDesktopBreakpoint;
        var leftWeight = desktopSplit ? 5 : 0;
        var rightWeight = desktopSplit ? 7 : 1;
        var horizontalPadding = desktopSplit ? 48d : 24d;
        var verticalPadding = desktopSplit ? 48d : 24d;
        // leftWeight + rightWeight is 12 in the split case. Below the breakpoint the panel spans
        // the whole viewport.
        var panelWidth = desktopSplit ? viewportWidth * rightWeight / (leftWeight + rightWeight) : viewportWidth;
        // The floor of 1 keeps very narrow viewports from producing zero or negative widths
        // further down.
        var availableWidth = Math.Max(
            1,
            panelWidth - (horizontalPadding * 2) - ScrollBarReserve);
        var cardMaximum = desktopSplit ? LockedCardMaximumWidth : LockedCompactCardMaximumWidth;
        var cardWidth = Math.Min(cardMaximum, availableWidth);
        var columns = desktopSplit ? 2 : 1;
        // 64 units are reserved inside the card before dividing the rest among columns, with 16
        // between each pair of columns. A compact viewport of 400 gives a card of 334, and its
        // single column gets 270.
        var innerAvailableWidth = Math.Max(1, cardWidth - 64);
        var providerWidth = Math.Max(1, (innerAvailableWidth - (16 * (columns - 1))) / columns);

        return new ResponsiveLockedLayoutPlan(
            desktopSplit,
            leftWeight,
            rightWeight,
            horizontalPadding,
            verticalPadding,
            cardWidth,
            columns,
            providerWidth);
    }

    /// <summary>
    /// Labels show from 384 up, not below it.
    /// </summary>
    internal static ResponsiveBulkActionsLayoutPlan CalculateBulkActions(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The bulk-actions width must be a positive finite value.");
        }

        // The second argument is 24 below 384, 16 from 384 to 511, and 24 again from 512 up. It is
        // not monotonic in width.
        var showLabels = workspaceWidth >= EntriesLabelBreakpoint;
        var wide = workspaceWidth >= EntriesDensityBreakpoint;
        return new ResponsiveBulkActionsLayoutPlan(
            showLabels,
            !showLabels ? 24 : wide ? 24 : 16,
            showLabels ? 16 : 8,
            showLabels ? 8 : 4,
            showLabels ? 12 : 8,
            showLabels ? 16 : 20,
            showLabels ? 8 : 4);
    }

    internal static ResponsiveEditorFormLayoutPlan CalculateEditorForm(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The editor-form width must be a positive finite value.");
        }

        // The first and third plan flags are true below 384 and the second below 512. The spacing
        // is 16 under 384 and 20 from there up.
        var atLeastSmall = workspaceWidth >= EntriesLabelBreakpoint;
        var wide = workspaceWidth >= EntriesDensityBreakpoint;

        return new ResponsiveEditorFormLayoutPlan(
            !atLeastSmall,
            !wide,
            !atLeastSmall,
            atLeastSmall ? 20 : 16);
    }

    /// <summary>
    /// Caps every modal size at the viewport minus 32, which is 16 per side. At 500×600 this gives
    /// small 448, TOTP 468, medium and large 468, organize height 568, organize body 480, and no
    /// two-pane layout because 500 is under 512.
    /// </summary>
    internal static ResponsiveModalLayoutPlan CalculateModal(double viewportWidth, double viewportHeight)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "The modal viewport width must be a positive finite value.");
        }
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportHeight),
                "The modal viewport height must be a positive finite value.");
        }

        // The floor of 1 covers viewports of 32 or less, where the subtraction would reach zero or
        // below.
        var maximumContainerWidth = Math.Max(1, viewportWidth - 32);
        var maximumContainerHeight = Math.Max(1, viewportHeight - 32);
        var organizeHeight = Math.Min(OrganizeModalMaximumHeight, maximumContainerHeight);

        return new ResponsiveModalLayoutPlan(
            Math.Min(SmallModalMaximumWidth, maximumContainerWidth),
            Math.Min(TotpModalMaximumWidth, maximumContainerWidth),
            Math.Min(MediumModalMaximumWidth, maximumContainerWidth),
            Math.Min(LargeModalMaximumWidth, maximumContainerWidth),
            organizeHeight,
            Math.Max(1, organizeHeight - OrganizeModalChromeHeight),
            viewportWidth >= OrganizeTwoPaneBreakpoint,
            Math.Min(TotpModalMaximumHeight, maximumContainerHeight),
            Math.Min(TagIconPickerMaximumHeight, maximumContainerHeight),
            Math.Min(CryptoWizardMaximumHeight, maximumContainerHeight),
            Math.Min(CanonicalModalMaximumHeight, maximumContainerHeight),
            Math.Min(BulkMoveModalMaximumHeight, maximumContainerHeight),
            Math.Min(BulkTagModalMaximumHeight, maximumContainerHeight));
    }

    /// <summary>
    /// Applies the same viewport-minus-32 rule as CalculateModal to a caller-supplied cap. Viewport
    /// 700 with a cap of 672 returns min(672, 668) = 668.
    /// </summary>
    internal static double ConstrainModalWidth(double viewportWidth, double maximumWidth)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "The modal viewport width must be a positive finite value.");
        }
        if (!double.IsFinite(maximumWidth) || maximumWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumWidth),
                "The modal maximum width must be a positive finite value.");
        }

        return Math.Min(maximumWidth, Math.Max(1, viewportWidth - 32));
    }

    /// <summary>
    /// The column count comes from workspaceWidth and the tile width from availableWidth, so the
    /// two arguments may differ. Payment cards use 1, 2 or 3 columns at 512 and 1280. SSH keys use
    /// 1 or 2 at 1024.
    /// </summary>
    internal static ResponsiveTypedCollectionGridPlan CalculateTypedCollectionGrid(
        string type,
        double workspaceWidth,
        double availableWidth)
    {
        if (type is not ("payment-card" or "ssh-key"))
        {
            throw new ArgumentOutOfRangeException(
                nameof(type),
                "Only payment-card and ssh-key collections use a responsive tile grid.");
        }
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The workspace width must be a positive finite value.");
        }
        if (!double.IsFinite(availableWidth) || availableWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(availableWidth),
                "The collection width must be a positive finite value.");
        }

        var payment = type == "payment-card";
        var columns = payment
            ? workspaceWidth >= PaymentCardThreeColumnBreakpoint ? 3
                : workspaceWidth >= PaymentCardTwoColumnBreakpoint ? 2
                : 1
            : workspaceWidth >= SshTwoColumnBreakpoint ? 2
                : 1;
        var gap = payment ? PaymentCardGap : SshGap;
        // One gap per column is subtracted before dividing. A payment grid at workspace 1300 and
        // available 1000 gets 3 columns and tiles of (1000 - 48) / 3 ≈ 317.3 wide, about 198.3
        // tall.
        var tileWidth = Math.Max(1, (availableWidth - (gap * columns)) / columns);
        // SSH tiles have a fixed 182 height. Payment tiles follow the aspect ratio: at workspace
        // 600 and available 500, tiles are 234 wide and 146.25 is raised to 192.
        var tileHeight = payment
            ? Math.Max(PaymentCardMinimumHeight, tileWidth / PaymentCardAspectRatio)
            : SshTileHeight;

        // The same gap value fills both spacing arguments.
        return new ResponsiveTypedCollectionGridPlan(
            columns,
            tileWidth,
            tileHeight,
            gap,
            gap);
    }

    /// <summary>
    /// type may be null, which falls through to the default cap of 1472 like any unknown string.
    /// </summary>
    internal static ResponsiveTypedCollectionContentLayoutPlan CalculateTypedCollectionContent(
        double viewportWidth,
        string? type)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewportWidth),
                "The typed-collection width must be a positive finite value.");
        }

        // A secure note gets zero padding and a cap of double.MaxValue. Constrain then returns the
        // full available width with no margin.
        var secureNote = type == "secure-note";
        var horizontalPadding = secureNote ? 0 : viewportWidth < EntriesLabelBreakpoint ? 16d : 24d;
        var verticalPadding = secureNote ? 0 : 20d;
        var maximumWidth = type == "secure-note"
            ? double.MaxValue
            : type == "identity"
                ? IdentityCollectionMaximumWidth
                : type == "wifi"
                    ? WifiCollectionMaximumWidth
                    : TypedCollectionMaximumWidth;

        // Zero padding goes into Constrain, so only the scroll reserve is subtracted and the
        // padding is reported separately. At 2000 with no type, the width is capped at 1472 from
        // 1982, leaving a margin of 255.
        return new ResponsiveTypedCollectionContentLayoutPlan(
            horizontalPadding,
            verticalPadding,
            verticalPadding,
            Constrain(viewportWidth, 0, 0, maximumWidth));
    }

    internal static bool UsesCompactTypedRows(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The workspace width must be a positive finite value.");
        }

        // True below 384.
        return workspaceWidth < TypedCollectionWideRowsBreakpoint;
    }

    internal static ResponsiveNoteWorkspaceLayoutPlan CalculateNoteWorkspace(
        double workspaceWidth,
        double workspaceHeight)
    {
        // Only the height is checked here; the width is validated by the Calculate call, which
        // throws with the parameter name viewportWidth.
        if (!double.IsFinite(workspaceHeight) || workspaceHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceHeight),
                "The workspace height must be a positive finite value.");
        }

        var workspace = Calculate(workspaceWidth);
        var typed = CalculateTypedCollectionContent(workspaceWidth, "secure-note");
        // The secure-note paddings are 0, so this is the height minus the plan's header minimum
        // height minus the 36-unit selection bar. The result is then raised to at least 480.
        var editorHeight = workspaceHeight
            - workspace.EntriesHeaderMinimumHeight
            - TypedCollectionSelectionBarHeight
            - typed.TopPadding
            - typed.BottomPadding;

        return new ResponsiveNoteWorkspaceLayoutPlan(
            workspaceWidth >= NoteWorkspaceEditorBreakpoint,
            Math.Max(NoteWorkspaceMinimumHeight, editorHeight));
    }

    internal static ResponsiveItemTypePickerLayoutPlan CalculateItemTypePicker(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The item-type picker width must be a positive finite value.");
        }

        // The padding bands use SecuritySmallBreakpoint (384) and the two-column breakpoint (768),
        // giving 16, 24 or 32. The title size is 24 below 384 and 30 above.
        return new ResponsiveItemTypePickerLayoutPlan(
            workspaceWidth < ItemTypePickerTwoColumnBreakpoint,
            workspaceWidth < SecuritySmallBreakpoint ? 16 : workspaceWidth < ItemTypePickerTwoColumnBreakpoint ? 24 : 32,
            workspaceWidth < ItemTypePickerLargeTitleBreakpoint ? 24 : 30);
    }

    internal static ResponsiveSecurityLayoutPlan CalculateSecurity(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The Security Center width must be a positive finite value.");
        }

        // There are three thresholds: 384 (medium), 512 (the third flag only) and 768 (large). The
        // flags passed as !mediumColumns or !largeColumns are true on the narrower side.
        var mediumColumns = workspaceWidth >= SecuritySmallBreakpoint;
        var largeColumns = workspaceWidth >= SecurityLargeBreakpoint;
        return new ResponsiveSecurityLayoutPlan(
            !mediumColumns,
            !mediumColumns,
            workspaceWidth >= SecurityMediumBreakpoint,
            !largeColumns,
            !mediumColumns,
            !largeColumns,
            !mediumColumns,
            mediumColumns ? 30 : 24,
            largeColumns ? 32 : mediumColumns ? 24 : 20,
            mediumColumns ? 24 : 20,
            mediumColumns ? 24 : 16,
            mediumColumns ? 24 : 16);
    }

    internal static ResponsiveRecoveryLayoutPlan CalculateRecovery(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The Recovery width must be a positive finite value.");
        }

        var atLeastSmall = workspaceWidth >= RecoverySmallBreakpoint;
        var atLeastLarge = workspaceWidth >= RecoveryLargeBreakpoint;
        // The last two values are 24 at every width; only the flags depend on the breakpoints.
        return new ResponsiveRecoveryLayoutPlan(
            !atLeastSmall,
            !atLeastLarge,
            !atLeastLarge,
            !atLeastSmall,
            !atLeastSmall,
            24,
            24);
    }

    internal static ResponsiveSettingsLayoutPlan CalculateSettings(double workspaceWidth)
    {
        if (!double.IsFinite(workspaceWidth) || workspaceWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(workspaceWidth),
                "The Settings width must be a positive finite value.");
        }

        // SettingsLargeBreakpoint (768) affects only DangerHorizontalPadding (32/24/16). Every
        // other sized value switches once, at 384.
        var mediumColumns = workspaceWidth >= SettingsSmallBreakpoint;
        var twoColumns = workspaceWidth >= SettingsMediumBreakpoint;
        var large = workspaceWidth >= SettingsLargeBreakpoint;

        return new ResponsiveSettingsLayoutPlan(
            !mediumColumns,
            !mediumColumns,
            !mediumColumns,
            !mediumColumns,
            twoColumns,
            twoColumns,
            mediumColumns ? 30 : 24,
            mediumColumns ? 24 : 20,
            large ? 32 : mediumColumns ? 24 : 16,
            mediumColumns ? 80 : 48,
            mediumColumns ? 96 : 56,
            mediumColumns ? 48 : 32,
            mediumColumns ? 40 : 24,
            mediumColumns ? 24 : 16);
    }

    /// <summary>
    /// Callers pass the padding already added to both sides, so the scroll reserve is the only
    /// extra deduction.
    /// </summary>
    private static ConstrainedContentLayout Constrain(
        double viewportWidth,
        double leftPadding,
        double rightPadding,
        double maximumWidth)
    {
        // The floor of 1 keeps the width positive when the padding exceeds the viewport.
        var availableWidth = Math.Max(1, viewportWidth - leftPadding - rightPadding - ScrollBarReserve);
        var effectiveWidth = Math.Min(maximumWidth, availableWidth);
        // The spare width is zero whenever the cap is not reached. Otherwise it is split evenly,
        // and half is returned as the margin.
        var extraWidth = Math.Max(0, availableWidth - effectiveWidth);
        return new ConstrainedContentLayout(effectiveWidth, extraWidth / 2);
    }
}
