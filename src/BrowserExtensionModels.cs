/*
 * Immutable records that turn a stored browser-extension pairing into display text, pick grid,
 * spacing and orientation values for settings rows that either sit side by side or stack, and
 * carry native autofill candidates. The pairing view model joins one pairing with one layout so a
 * single row can bind to both.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace WelleZo;

/// <summary>
/// Display-only provenance for an approved browser-extension pairing.
/// </summary>
internal sealed record BrowserExtensionPairing(
	string Id,
	string Key,
	string Browser,
	string Label,
	string CreatedAt,
	int ProtocolVersion
) {
	/// <summary>
	/// Browser values other than exactly "chrome" or "firefox" (the match is case-sensitive) fall
	/// back to the generic "Browser".
	/// </summary>
	public string BrowserDisplay => Browser switch {
		"chrome" => "Chrome",
		"firefox" => "Firefox",
		_ => "Browser"
	};

	public string CreatedDisplay
	{
		get
		{
			// This exact timestamp is compared as a string before any parsing, so it shows the
			// fixed phrase instead of a 1970 date.
			if (CreatedAt == "1970-01-01T00:00:00.000Z") {
				return "before multi-browser support";
			}

			// A parsable value shows as a local short date, and text that fails to parse is shown
			// unchanged.
			return DateTimeOffset.TryParse(CreatedAt, out var createdAt)
				? createdAt.LocalDateTime.ToShortDateString()
				: CreatedAt;
		}
	}

	public string MetadataDisplay => $"{BrowserDisplay} · Protocol v{ProtocolVersion} · Paired {CreatedDisplay}";
}

/// <summary>
/// Presentation semantics for list-detail settings rows.
/// UI code applies these values.
/// </summary>
internal sealed record ResponsiveSettingsListRowLayout(bool Stack) {
	/// <summary>
	/// When stacked, the action column shrinks to zero width and the actions move to row 1 across
	/// both columns; otherwise row 1 has zero height and the actions sit in column 1.
	/// </summary>
	public GridLength ActionColumnWidth => Stack ? new GridLength(0) : GridLength.Auto;
	public GridLength ActionRowHeight => Stack ? GridLength.Auto : new GridLength(0);
	public int ContentColumnSpan => Stack ? 2 : 1;
	public int ActionRow => Stack ? 1 : 0;
	public int ActionColumn => Stack ? 0 : 1;
	public int ActionColumnSpan => Stack ? 2 : 1;
	public double RowSpacing => Stack ? 12 : 0;
	public Microsoft.UI.Xaml.Controls.Orientation ActionOrientation =>
		Stack ? Microsoft.UI.Xaml.Controls.Orientation.Vertical : Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
	public Microsoft.UI.Xaml.Controls.Orientation MetadataOrientation =>
		Stack ? Microsoft.UI.Xaml.Controls.Orientation.Vertical : Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
	public Microsoft.UI.Xaml.HorizontalAlignment ActionHorizontalAlignment =>
		Stack ? Microsoft.UI.Xaml.HorizontalAlignment.Stretch : Microsoft.UI.Xaml.HorizontalAlignment.Right;
}

/// <summary>Complete presentation state for one browser-extension pairing row.</summary>
internal sealed record BrowserExtensionPairingViewModel(
	BrowserExtensionPairing Pairing,
	ResponsiveSettingsListRowLayout Layout
) {
	public string Label => Pairing.Label;
	public string MetadataDisplay => Pairing.MetadataDisplay;
}

internal sealed record AutofillServiceIdentifier(string Kind, string Identifier);

internal sealed record NativeAutofillCandidate(
	string ItemId,
	string Name,
	string Username,
	bool HasPassword,
	bool HasTotp,
	AutofillServiceIdentifier[] ServiceIdentifiers,
	string MatchedIdentifier,
	string MatchType,
	string Transport,
	bool CanFill
);
