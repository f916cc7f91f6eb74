/*
 * Holds bindable editor rows for three parts of a vault item: URL match rules, TOTP entries and
 * custom fields. Each row keeps its state in private fields, and its setters go through a local
 * Set helper that stores a changed value and raises PropertyChanged. When Set reports a change,
 * the setter also notifies each computed display property that reads that field, so bound labels,
 * visibilities and previews refresh together. A zero-based Position drives ordinal labels, and a
 * compact-layout flag switches between two editor layouts.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace WelleZo;

/// <summary>
/// One URL match rule. The constructor and the setters turn null inputs into fixed defaults, so the
/// string getters never return null.
/// </summary>
internal sealed class VaultUrlEditorItem : INotifyPropertyChanged
{
    private string url;
    private string matchMode;
    private string advancedMatchType;
    private string advancedPattern;
    private int position;
    private bool compactEditorLayout;

    [JsonConstructor]
    internal VaultUrlEditorItem(
        string? id = null,
        string? url = null,
        string? matchMode = null,
        string? advancedMatchType = null,
        string? advancedPattern = null,
        int position = 0)
    {
        // A missing or blank id is replaced with a fresh GUID, so rows deserialized without an id
        // still get a distinct key.
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
        this.url = url ?? "";
        this.matchMode = matchMode ?? "exact-host";
        this.advancedMatchType = advancedMatchType ?? "exact-url";
        // With no explicit pattern, the advanced pattern starts as the URL, so switching to
        // advanced mode shows the existing address instead of an empty field.
        this.advancedPattern = advancedPattern ?? url ?? "";
        this.position = position;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; }

    public string Url
    {
        get => url;
        set
        {
            // MatchPatternDisplay falls back to Url, so it must be refreshed whenever Url changes.
            if (Set(ref url, value ?? "", nameof(Url))) Notify(nameof(MatchPatternDisplay));
        }
    }

    public string MatchMode
    {
        get => matchMode;
        set
        {
            // Null resets the mode to exact-host, the same default the constructor uses.
            if (!Set(ref matchMode, value ?? "exact-host", nameof(MatchMode))) return;
            // Keep all match-dependent presentation in one place so pane updates and rebuilds cannot diverge.
            Notify(nameof(AdvancedVisibility));
            Notify(nameof(MatchModeHelp));
            Notify(nameof(MatchModeDisplay));
            Notify(nameof(MatchPatternDisplay));
            Notify(nameof(DetailsMatchDisplay));
        }
    }

    public string AdvancedMatchType
    {
        get => advancedMatchType;
        set
        {
            // The advanced type only changes the mode display text, so that is the one dependent
            // property notified.
            if (Set(ref advancedMatchType, value ?? "exact-url", nameof(AdvancedMatchType)))
                Notify(nameof(MatchModeDisplay));
        }
    }

    public string AdvancedPattern
    {
        get => advancedPattern;
        set
        {
            if (Set(ref advancedPattern, value ?? "", nameof(AdvancedPattern)))
                Notify(nameof(MatchPatternDisplay));
        }
    }

    public int Position
    {
        get => position;
        set
        {
            // Every label that embeds the ordinal is recomputed, along with DetailsMatchDisplay,
            // which carries the primary prefix.
            if (!Set(ref position, value, nameof(Position))) return;
            Notify(nameof(RuleLabel));
            Notify(nameof(UrlLabel));
            Notify(nameof(MatchLabel));
            Notify(nameof(AdvancedTypeLabel));
            Notify(nameof(AdvancedPatternLabel));
            Notify(nameof(DetailsMatchDisplay));
        }
    }

    /// <summary>
    /// Position is zero-based while the labels are one-based: index 0 reads PRIMARY RULE, and index
    /// 2 reads RULE 3.
    /// </summary>
    public string RuleLabel => Position == 0 ? "PRIMARY RULE" : $"RULE {Position + 1}";
    public string UrlLabel => Position == 0 ? "Primary URL" : $"URL {Position + 1}";
    public string MatchLabel => $"Matching mode for URL {Position + 1}";
    public string AdvancedTypeLabel => $"Advanced matching type for URL {Position + 1}";
    public string AdvancedPatternLabel => $"Advanced matching pattern for URL {Position + 1}";

    /// <summary>
    /// Hyphens become spaces and the whole text is upper-cased. For example, position 0 with
    /// host-and-subdomains yields PRIMARY · HOST AND SUBDOMAINS.
    /// </summary>
    public string DetailsMatchDisplay =>
        ((Position == 0 ? "Primary · " : "") + MatchMode.Replace('-', ' ')).ToUpperInvariant();

    public Visibility AdvancedVisibility =>
        MatchMode == "advanced" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Any unrecognized mode falls through to the single-host text, just as exact-host does.
    /// </summary>
    public string MatchModeHelp => MatchMode switch
    {
        "base-domain" => "Any host on the same registrable domain.",
        "host-and-subdomains" => "This hostname and its child subdomains.",
        "advanced" => "An explicit full-URL rule; it never falls back to hostname matching.",
        _ => "Only this hostname.",
    };

    /// <summary>
    /// In advanced mode only url-prefix gets its own name; any other advanced type reads as Exact
    /// URL.
    /// </summary>
    public string MatchModeDisplay => MatchMode switch
    {
        "base-domain" => "Base domain",
        "host-and-subdomains" => "Host and subdomains",
        "advanced" => AdvancedMatchType == "url-prefix" ? "URL prefix" : "Exact URL",
        _ => "Exact host",
    };

    // Host-only rules store the host as `url`; full-URL rules store the prefix pattern instead.
    public string MatchPatternDisplay =>
        MatchMode != "advanced" ? Url :
        (string.IsNullOrWhiteSpace(AdvancedPattern) ? Url : AdvancedPattern);

    /// <summary>
    /// The compact and wide visibilities are always opposite, so exactly one of the two layouts is
    /// shown.
    /// </summary>
    public Visibility CompactEditorLayoutVisibility =>
        compactEditorLayout ? Visibility.Visible : Visibility.Collapsed;

    public Visibility WideEditorLayoutVisibility =>
        compactEditorLayout ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Returns early when the flag is unchanged, so repeated calls with the same value raise no
    /// notifications.
    /// </summary>
    public void SetCompactEditorLayout(bool compact)
    {
        if (compactEditorLayout == compact) return;
        compactEditorLayout = compact;
        Notify(nameof(CompactEditorLayoutVisibility));
        Notify(nameof(WideEditorLayoutVisibility));
    }

    /// <summary>
    /// Compares with the type's default equality comparer. It returns true only when the field was
    /// actually replaced, and callers use that result to decide whether to notify dependent
    /// properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(property);
        return true;
    }

    private void Notify(string property) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>
/// One TOTP entry. Id and Secret are fixed at construction, while the naming fields and the code
/// settings stay editable.
/// </summary>
internal sealed class VaultTotpEditorItem : INotifyPropertyChanged
{
    private string label;
    private string issuer;
    private string accountName;
    private string algorithm;
    private int digits;
    private int period;
    private int position;

    [JsonConstructor]
    internal VaultTotpEditorItem(
        string id,
        string secret,
        string? issuer,
        string? accountName,
        string? label,
        string algorithm,
        int digits,
        int period,
        int position = 0)
    {
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
        Secret = secret;
        this.issuer = issuer ?? "";
        this.accountName = accountName ?? "";
        this.label = label ?? "";
        // A blank algorithm becomes SHA1, and the Algorithm setter maps null to the same value.
        // Digits and period are stored exactly as given.
        this.algorithm = string.IsNullOrWhiteSpace(algorithm) ? "SHA1" : algorithm;
        this.digits = digits;
        this.period = period;
        this.position = position;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; }
    public string Secret { get; }

    public string Label
    {
        get => label;
        // Label, Issuer and AccountName all feed DisplayLabel, so each of these setters refreshes
        // it.
        set { if (Set(ref label, value ?? "", nameof(Label))) Notify(nameof(DisplayLabel)); }
    }

    public string Issuer
    {
        get => issuer;
        set { if (Set(ref issuer, value ?? "", nameof(Issuer))) Notify(nameof(DisplayLabel)); }
    }

    public string AccountName
    {
        get => accountName;
        set { if (Set(ref accountName, value ?? "", nameof(AccountName))) Notify(nameof(DisplayLabel)); }
    }

    public string Algorithm
    {
        get => algorithm;
        set { if (Set(ref algorithm, value ?? "SHA1", nameof(Algorithm))) Notify(nameof(ConfigurationDisplay)); }
    }

    public int Digits
    {
        get => digits;
        // Algorithm, Digits and Period together make up ConfigurationDisplay. For example, SHA1
        // with 6 digits and 30 seconds shows as SHA1 · 6 digits · 30s.
        set { if (Set(ref digits, value, nameof(Digits))) Notify(nameof(ConfigurationDisplay)); }
    }

    public int Period
    {
        get => period;
        set { if (Set(ref period, value, nameof(Period))) Notify(nameof(ConfigurationDisplay)); }
    }

    public int Position
    {
        get => position;
        set
        {
            // Position changes the fallback display label, the input label, and which of the
            // primary badge or make-primary action is shown.
            if (!Set(ref position, value, nameof(Position))) return;
            Notify(nameof(DisplayLabel));
            Notify(nameof(InputLabel));
            Notify(nameof(PrimaryVisibility));
            Notify(nameof(MakePrimaryVisibility));
        }
    }

    /// <summary>
    /// Takes the first non-blank value among Label, Issuer and AccountName. If all three are blank,
    /// position 1 shows TOTP 2.
    /// </summary>
    public string DisplayLabel =>
        !string.IsNullOrWhiteSpace(Label) ? Label :
        !string.IsNullOrWhiteSpace(Issuer) ? Issuer :
        !string.IsNullOrWhiteSpace(AccountName) ? AccountName :
        $"TOTP {Position + 1}";

    public string InputLabel => $"Label for TOTP {Position + 1}";
    public string ConfigurationDisplay => $"{Algorithm} · {Digits} digits · {Period}s";
    /// <summary>
    /// For non-negative positions, the primary and make-primary visibilities are complementary:
    /// index 0 shows the primary badge, and every later index offers the make-primary action.
    /// </summary>
    public Visibility PrimaryVisibility => Position == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MakePrimaryVisibility =>
        Position > 0 ? Visibility.Visible : Visibility.Collapsed;

    private bool Set<T>(ref T field, T value, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(property);
        return true;
    }

    private void Notify(string property) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>
/// One custom field. Type picks visible, concealed or autofill behaviour. A separate reveal flag
/// decides whether a concealed value is masked in the detail view.
/// </summary>
internal sealed class VaultCustomFieldEditorItem : INotifyPropertyChanged
{
    private string label;
    private string value;
    private string type;
    private string autofillName;
    private bool isRevealed;
    private bool compactEditorLayout;

    [JsonConstructor]
    internal VaultCustomFieldEditorItem(
        string? id = null, string? label = null, string? value = null,
        string? type = null, string? autofillName = null)
    {
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id;
        this.label = label ?? "";
        this.value = value ?? "";
        // A missing type defaults to visible. The Type setter maps null to the same default.
        this.type = type ?? "visible";
        this.autofillName = autofillName ?? "";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Id { get; }

    public string Label { get => label; set => Set(ref label, value ?? "", nameof(Label)); }

    public string Value
    {
        get => value;
        // Value feeds both the detail text and the preview text, so both are refreshed when it
        // changes.
        set { if (Set(ref this.value, value ?? "", nameof(Value))) { Notify(nameof(DetailValue)); Notify(nameof(PreviewValue)); } }
    }

    public string Type
    {
        get => type;
        set
        {
            // Type drives every derived visibility, text and color below, so all of them are
            // notified; otherwise a bound element could keep a stale mask or layout.
            if (!Set(ref type, value ?? "visible", nameof(Type))) return;
            Notify(nameof(VisibleValueVisibility));
            Notify(nameof(ConcealedValueVisibility));
            Notify(nameof(AutofillVisibility));
            Notify(nameof(ConcealedActionVisibility));
            Notify(nameof(DetailValue));
            Notify(nameof(DetailTypeLabel));
            Notify(nameof(PreviewValue));
            Notify(nameof(PreviewConcealedVisibility));
            Notify(nameof(PreviewValueForeground));
        }
    }

    public string AutofillName { get => autofillName; set => Set(ref autofillName, value ?? "", nameof(AutofillName)); }

    /// <summary>
    /// Only concealed hides the plain value box; autofill and any unrecognized type still show it.
    /// </summary>
    public Visibility VisibleValueVisibility => Type == "concealed" ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ConcealedValueVisibility => Type == "concealed" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AutofillVisibility => Type == "autofill" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ConcealedActionVisibility => Type == "concealed" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The value is masked only for concealed fields that are not revealed. Autofill values show in
    /// full.
    /// </summary>
    public string DetailValue =>
        Type == "concealed" && !isRevealed ? "••••••••" : Value;

    /// <summary>
    /// The preview shows the value only for visible fields, with a dash when the value is blank.
    /// Any other type, autofill included, previews as Concealed.
    /// </summary>
    public string PreviewValue =>
        Type == "visible" ? (string.IsNullOrWhiteSpace(Value) ? "—" : Value) : "Concealed";

    public Visibility PreviewConcealedVisibility =>
        Type == "visible" ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Builds a new brush on every read. It picks one of two fixed opaque colors depending on
    /// whether the type is visible.
    /// </summary>
    public Brush PreviewValueForeground => new SolidColorBrush(
        Type == "visible" ? Color.FromArgb(255, 203, 213, 225) : Color.FromArgb(255, 71, 85, 105));

    /// <summary>
    /// An unrecognized type is labelled Visible here, even though the preview treats it as
    /// concealed.
    /// </summary>
    public string DetailTypeLabel => Type switch
    {
        "concealed" => "Concealed",
        "autofill" => "Autofill-enabled",
        _ => "Visible",
    };

    public string RevealActionLabel => isRevealed ? "Hide" : "Reveal";

    public Visibility CompactEditorLayoutVisibility =>
        compactEditorLayout ? Visibility.Visible : Visibility.Collapsed;

    public Visibility WideEditorLayoutVisibility =>
        compactEditorLayout ? Visibility.Collapsed : Visibility.Visible;

    public void SetCompactEditorLayout(bool compact)
    {
        if (compactEditorLayout == compact) return;
        compactEditorLayout = compact;
        Notify(nameof(CompactEditorLayoutVisibility));
        Notify(nameof(WideEditorLayoutVisibility));
    }

    /// <summary>
    /// Flipping the reveal flag refreshes only the detail text and the action label; the preview
    /// stays Concealed either way. The flag survives Type changes, so a field that was revealed is
    /// still revealed after being switched back to concealed.
    /// </summary>
    public void ToggleReveal()
    {
        isRevealed = !isRevealed;
        Notify(nameof(DetailValue));
        Notify(nameof(RevealActionLabel));
    }

    private bool Set<T>(ref T field, T next, string property)
    {
        if (EqualityComparer<T>.Default.Equals(field, next)) return false;
        field = next;
        Notify(property);
        return true;
    }

    private void Notify(string property) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
