/*
 * Pairs a device grant summary with a row layout for binding. Every display, brush and visibility
 * property forwards unchanged to the grant, so the record itself adds only the layout.
 */
namespace WelleZo;

internal sealed record DeviceGrantViewModel(
    DeviceGrantSummary Grant,
    ResponsiveSettingsListRowLayout Layout)
{
    public string DeviceDisplay => Grant.DeviceDisplay;

    public string CurrentDisplay => Grant.CurrentDisplay;

    public string StatusDisplay => Grant.StatusDisplay;

    public Microsoft.UI.Xaml.Media.Brush StatusBackground => Grant.StatusBackground;

    public Microsoft.UI.Xaml.Media.Brush StatusForeground => Grant.StatusForeground;

    public string AddedDisplay => Grant.AddedDisplay;

    public Microsoft.UI.Xaml.Visibility CurrentVisibility => Grant.CurrentVisibility;

    public Microsoft.UI.Xaml.Visibility RevokeVisibility => Grant.RevokeVisibility;

    public string RevokeLabel => Grant.RevokeLabel;
}
