/*
 * Prepares values for card expiry pickers: month text that parses as 1 to 12 becomes two digits,
 * and a stored value missing from the option list is appended so it can still be shown.
 */
using System.Globalization;

namespace WelleZo;

internal static class CardExpiryEditorOptions
{
    internal static string NormalizeMonth(string value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var month) &&
           month is >= 1 and <= 12
                ? month.ToString("00", CultureInfo.InvariantCulture)
                : value;

    internal static string[] IncludeStoredValue(IEnumerable<string> options, string value)
    {
        string[] visibleOptions = options.ToArray();
        // Null or empty values add nothing; the check is ordinal, so "7" is appended even when
        // "07" is listed.
        return string.IsNullOrEmpty(value) || visibleOptions.Contains(value, StringComparer.Ordinal)
            ? visibleOptions
            : [.. visibleOptions, value];
    }
}
