/*
 * Runs a one-time check of the open vault's login passwords against the Pwned Passwords range
 * service and stores a breach count for each affected item. The click handler reads each login
 * item that has a password through PassaryCoreBridge and hashes it with SHA-1 into a map from hash
 * to item ids. It then sends one request per five-character hash prefix and matches the returned
 * suffixes against the map. Counts are committed to compromisedPasswordCounts only if the session
 * and its revision are unchanged, and the shared breachCheckCancellation field lets a newer click
 * cancel an older run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace WelleZo;

public sealed partial class MainWindow
{
    /// <summary>
    /// The handler is async void, so every exception is caught inside it and none reaches the
    /// dispatcher.
    /// </summary>
    private async void RunBreachCheckButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without an open session and a ticked consent box.
        if (sessionId is not { } checkedSessionId || BreachCheckConsentBox.IsChecked is not true)
        {
            return;
        }

        // Cancels any earlier run still awaiting HTTP so only the latest click can commit results.
        breachCheckCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        breachCheckCancellation = cancellation;
        // The revision is read before any items are loaded and compared again at the end, which
        // detects edits made while requests were in flight.
        var checkedRevision = PassaryCoreBridge.SessionRevision(checkedSessionId);
        if (checkedRevision is null)
        {
            breachCheckCancellation = null;
            return;
        }
        RunBreachCheckButton.IsEnabled = false;
        RunBreachCheckButton.Content = "Checking unique password ranges...";
        BreachCheckStatusText.Text = "";
        // Keys are uppercase hex hashes, and the values are lists so that items sharing one
        // password share one lookup.
        var hashes = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        try
        {
            var summary = PassaryCoreBridge.ItemSummaries(checkedSessionId);
        if (!summary.Ok)
        {
            throw new InvalidOperationException(summary.Error ?? "Could not load vault entries.");
        }

        // Items whose detail fails to load or whose password is empty are skipped without any
        // message.
        foreach (var item in (summary.Items ?? Array.Empty<ItemSummary>()).Where(item =>
            item.Type == "login" && item.HasPassword))
        {
            var detail = PassaryCoreBridge.ItemDetail(checkedSessionId, item.Id);
            if (!detail.Ok || string.IsNullOrEmpty(detail.Item?.Password))
            {
                continue;
            }

            var passwordBytes = Encoding.UTF8.GetBytes(detail.Item.Password);
            byte[]? hashBytes = null;
            try
            {
                hashBytes = SHA1.HashData(passwordBytes);
                // ToHexString gives 40 uppercase characters: the first 5 become the range prefix
                // and the remaining 35 the suffix to match.
                var hash = Convert.ToHexString(hashBytes);
                if (!hashes.TryGetValue(hash, out var itemIds))
                {
                    itemIds = [];
                    hashes.Add(hash, itemIds);
                }
                itemIds.Add(item.Id);
            }
            finally
            {
                // Zeroes the UTF-8 copy and the raw hash even if hashing throws; the hex string
                // stays in the map until the outer finally.
                CryptographicOperations.ZeroMemory(passwordBytes);
                if (hashBytes is not null) CryptographicOperations.ZeroMemory(hashBytes);
            }
        }

        // Maps item id to breach count; items with no match never get an entry.
        var results = new Dictionary<string, int>(StringComparer.Ordinal);
        // k-anonymity needs one request per distinct five-character prefix, not
        // one request per password. Requesting random padding keeps response
        // sizes within the same privacy class.
        foreach (var prefixGroup in hashes.Keys.GroupBy(hash => hash[..5]))
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.pwnedpasswords.com/range/" + prefixGroup.Key);
            request.Headers.Accept.ParseAdd("text/plain");
            request.Headers.TryAddWithoutValidation("Add-Padding", "true");
            request.Headers.UserAgent.ParseAdd("WelleZo/1.0");
            using var response = await BreachHttpClient.SendAsync(request, cancellation.Token);
            // If the session changed during the await (for example it was locked), the run is
            // dropped silently and finally still resets the button.
            if (sessionId != checkedSessionId) return;
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Pwned Passwords returned HTTP {(int)response.StatusCode}.");
            }

            // OrdinalIgnoreCase lets suffixes match the uppercase local hashes whatever case the
            // service returns.
            var suffixes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var body = await response.Content.ReadAsStringAsync(cancellation.Token);
            if (sessionId != checkedSessionId) return;
            // Each line is expected as SUFFIX:COUNT; lines that are not 35 hex characters with a
            // positive integer count are ignored, and the count check drops zero-count padding
            // rows.
            foreach (var line in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Trim().Split(':', 2);
                if (fields.Length == 2 && fields[0].Length == 35
                    && fields[0].All(Uri.IsHexDigit)
                    && int.TryParse(fields[1], out var count)
                    && count > 0)
                {
                    suffixes[fields[0]] = count;
                }
            }
            foreach (var fullHash in prefixGroup)
            {
                // fullHash[5..] strips the prefix, so hash "ABCDE" followed by 35 characters is
                // looked up by those 35 characters.
                if (!suffixes.TryGetValue(fullHash[5..], out var count)) continue;
                foreach (var itemId in hashes[fullHash]) results[itemId] = count;
            }
            suffixes.Clear();
        }

        // Checked again after the loop because a newer click may have cancelled this run.
        if (sessionId != checkedSessionId || cancellation.IsCancellationRequested) return;
        if (PassaryCoreBridge.SessionRevision(checkedSessionId) != checkedRevision)
        {
            BreachCheckStatusText.Text = "The vault changed during the check. Run it again to check the current passwords.";
            return;
        }
        // The old counts are cleared first so that items which are no longer breached drop out,
        // and the revision records which vault state the counts describe.
        compromisedPasswordCounts.Clear();
        compromisedPasswordRevision = checkedRevision;
        foreach (var result in results) compromisedPasswordCounts[result.Key] = result.Value;
        // Consent applies to one run only and is unticked after success.
        BreachCheckConsentBox.IsChecked = false;
        BreachCheckStatusText.Text = $"Checked in memory at {DateTime.Now:t}; {compromisedPasswordCounts.Count} affected item{(compromisedPasswordCounts.Count == 1 ? "" : "s")}.";
        await RefreshMetricsAsync();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            if (sessionId == checkedSessionId)
            {
                BreachCheckStatusText.Text = exception.Message;
                StatusText.Text = "Compromised-password check failed: " + exception.Message;
            }
        }
        finally
        {
            // Empties the hash lists and map on every exit path so the hashes are not kept after
            // the check.
            foreach (var itemIds in hashes.Values) itemIds.Clear();
            hashes.Clear();
            // Only the run that still owns the field resets the button, so a cancelled older run
            // leaves the newer run's UI alone.
            if (ReferenceEquals(breachCheckCancellation, cancellation))
            {
                breachCheckCancellation = null;
                RunBreachCheckButton.Content = "Run one-time breach check";
                RunBreachCheckButton.IsEnabled = sessionId is not null
                    && BreachCheckConsentBox.IsChecked is true;
            }
        }
    }
}
