namespace WelleZo;

/// <summary>
/// Spacing and layout decisions for the security workspace.
/// </summary>
internal readonly record struct ResponsiveSecurityLayoutPlan(
    bool StackOverview,
    bool StackOverviewActions,
    bool UseTwoMetricColumns,
    bool StackMainPanels,
    bool StackBreachAction,
    bool StretchOverviewActions,
    bool StretchBackAction,
    double PageTitleFontSize,
    double OverviewPadding,
    double CardPadding,
    double IssuesHeaderPadding,
    double MetricGap);
