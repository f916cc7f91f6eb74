namespace WelleZo;

/// <summary>
/// Spacing and stacking decisions for the recovery page.
/// </summary>
internal readonly record struct ResponsiveRecoveryLayoutPlan(
    bool StackHeader,
    bool StackPrimaryPanels,
    bool StackSnapshotHeader,
    bool StackSnapshotCredentials,
    bool StackCredentialRecovery,
    double PageTitleFontSize,
    double PrimaryPanelGap);
