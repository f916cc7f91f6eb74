/*
 * Answers JSON messages from a paired browser extension and turns them into vault lookups, fills,
 * item edits and autofill-policy changes. Handle checks the plain envelope and answers status
 * requests unencrypted. Every other message must be the secure type: NativeExtensionSecureBridge
 * opens it against the current pairings and a per-instance nonce store, HandleAuthenticated routes
 * the inner payload to one handler, and the reply is sealed for the pairing that opened it.
 * Pairings are re-read from vault settings before each status or secure request. Handlers query
 * and change the vault through PassaryCoreBridge; item changes stay in memory and are flagged so
 * the vault gets saved.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelleZo;

/// <summary>
/// Native-only browser bridge.
/// </summary>
internal sealed class NativeExtensionBridgeProtocol
{
    /// <summary>
    /// MessageSource and ProtocolVersion are stamped on every outgoing message, and HasBase
    /// requires both on each incoming envelope and decrypted payload. MaximumMessageBytes equals
    /// 1024 × 1024 bytes.
    /// </summary>
    internal const string PipeName = "Passary.Windows.ExtensionBridge.v1";
    internal const string MessageSource = "passary-extension-bridge";
    internal const int ProtocolVersion = 1;
    internal const int MaximumMessageBytes = 1048576;
    /// <summary>
    /// Sent only in the status response under capabilities.supported. Dispatch in
    /// HandleAuthenticated does not read this list.
    /// </summary>
    private static readonly string[] Capabilities =
    [
        "lookup",
        "fill",
        "save",
        "update",
        "totp",
        "rich-fill",
        "site-exclusions",
        "uri-addition",
        "draft-save",
        "multi-form"
    ];

    /// <summary>
    /// Called once per Handle call, so each request sees the session and vault that are current at
    /// that moment.
    /// </summary>
    private readonly Func<NativeExtensionVaultContext> readContext;
    /// <summary>
    /// Passed to OpenRequest on every secure request and kept for the life of this instance.
    /// Neither locking nor ClearUnlockedAuthorization empties it.
    /// </summary>
    private readonly Dictionary<string, long> seenNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Random per instance and copied into every status and Response envelope.
    /// </summary>
    private readonly string bridgeId = $"native-{Guid.NewGuid():D}";
    /// <summary>
    /// Replaced wholesale by RefreshPairings. Emptied when the vault is locked or its settings
    /// cannot be read, so secure requests then have no pairing to open against.
    /// </summary>
    private BrowserExtensionPairing[] activePairings = Array.Empty<BrowserExtensionPairing>();
    /// <summary>
    /// This field and lastPairingIds change only after settings are read successfully. After a lock
    /// they keep their last values, and StatusResponse reports them while locked.
    /// </summary>
    private bool lastLegacyPairing;
    private string[] lastPairingIds = Array.Empty<string>();

    internal NativeExtensionBridgeProtocol(Func<NativeExtensionVaultContext> readContext)
    {
        this.readContext = readContext;
    }

    /// <summary>
    /// Drops only the active pairings. The remembered pairing ids, the legacy flag and the nonce
    /// store are kept.
    /// </summary>
    internal void ClearUnlockedAuthorization() => activePairings = Array.Empty<BrowserExtensionPairing>();

    /// <summary>
    /// `now` is Unix time in milliseconds and defaults to the current UTC clock. Errors raised
    /// before authentication go back unsealed. Errors from the handlers are sealed like any other
    /// reply.
    /// </summary>
    internal NativeExtensionBridgeResult Handle(JsonNode input, long? now = null)
    {
        // The outer envelope must carry the source, the protocol version, a type and a requestId,
        // even for status requests.
        if (input is not JsonObject request || !HasBase(request)) return Error("invalid-request");
        var context = readContext();
        // Status is the only plain request. It works while locked, and pairings are refreshed
        // first so the paired flags reflect the vault's current settings.
        if (String(request, "type") == "PASSARY_EXTENSION_STATUS_REQUEST")
        {
            RefreshPairings(context);
            return new(StatusResponse(context, String(request, "requestId")), false);
        }
        if (String(request, "type") != NativeExtensionSecureBridge.SecureRequestType) return Error("invalid-request");
        // A locked vault also clears pairings, so a later unlock must refresh them before anything
        // authenticates.
        if (context.SessionId is null) { ClearUnlockedAuthorization(); return Error("vault-locked"); }
        // Refreshing before OpenRequest means a pairing removed from vault settings stops
        // authenticating on the very next request.
        RefreshPairings(context);
        try
        {
            // OpenRequest returns the decrypted payload together with the pairing that opened it.
            // That pairing is reused to seal the reply.
            var authenticated = NativeExtensionSecureBridge.OpenRequest(request, activePairings, seenNonces, now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var payload = authenticated.Payload;
            // The inner payload must pass HasBase again and repeat the outer requestId. It may not
            // be a status request, because status is only answered in the plain path.
            if (!HasBase(payload) || String(payload, "requestId") != String(request, "requestId") || String(payload, "type") == "PASSARY_EXTENSION_STATUS_REQUEST")
                return Error("invalid-request");
            var result = HandleAuthenticated(context, payload);
            // `with` replaces only the response, so the handler's changed flag and message survive
            // the sealing.
            return result with { Response = NativeExtensionSecureBridge.SealResponse(result.Response, RequiredString(request, "requestId"), authenticated.Pairing) };
        }
        catch { return Error("authentication-failed"); }
    }

    /// <summary>
    /// Reaching this switch means the request was opened, so the pairing-status query can answer
    /// "paired" without further checks. Unknown types produce an error that Handle still seals.
    /// </summary>
    private NativeExtensionBridgeResult HandleAuthenticated(NativeExtensionVaultContext context, JsonObject request) => String(request, "type") switch
    {
        "PASSARY_EXTENSION_PAIRING_STATUS_REQUEST" => new(Response("PASSARY_EXTENSION_PAIRING_STATUS_RESPONSE", RequiredString(request, "requestId"), new() { ["status"] = "paired" }), false),
        "PASSARY_EXTENSION_LOOKUP_REQUEST" => Lookup(context, request),
        "PASSARY_EXTENSION_FILL_REQUEST" => Fill(context, request),
        "PASSARY_EXTENSION_SAVE_REQUEST" => Save(context, request),
        "PASSARY_EXTENSION_UPDATE_REQUEST" => Update(context, request),
        "PASSARY_EXTENSION_SUBMISSION_ANALYSIS_REQUEST" => Analyze(context, request),
        "PASSARY_EXTENSION_ADD_URI_REQUEST" => AddUri(context, request),
        "PASSARY_EXTENSION_SITE_POLICY_UPDATE_REQUEST" => SetSitePolicy(context, request),
        _ => Error("invalid-request")
    };

    /// <summary>
    /// An unparsable target gives empty matches. An excluded host also gives empty matches, but
    /// sitePolicy reports excluded true. The echoed hostname falls back to the raw request value
    /// when no target was parsed.
    /// </summary>
    private NativeExtensionBridgeResult Lookup(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var excluded = target is not null && IsExcluded(context.SessionId!.Value, target.Hostname);
        var matches = target is null || excluded ? [] : LookupMatches(context.SessionId!.Value, target, request);
        return new(Response("PASSARY_EXTENSION_LOOKUP_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["status"] = "unlocked",
            ["matches"] = matches,
            ["sitePolicy"] = new JsonObject { ["excluded"] = excluded, ["hostname"] = target?.Hostname ?? String(request, "hostname") ?? "" }
        }), false);
    }

    /// <summary>
    /// A fill is allowed only for an itemId that LookupMatches returns for this same target and
    /// request. An item that does not match the page therefore stays "not-found".
    /// </summary>
    private NativeExtensionBridgeResult Fill(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var itemId = String(request, "itemId") ?? "";
        var status = "not-found";
        JsonNode? payload = null;
        if (target is not null)
        {
            if (IsExcluded(context.SessionId!.Value, target.Hostname)) status = "excluded";
            else
            {
                var candidate = LookupMatches(context.SessionId!.Value, target, request).OfType<JsonObject>().FirstOrDefault(candidate => String(candidate, "itemId") == itemId);
                var transport = candidate is null ? null : String(candidate, "transport");
                // Downgrade-blocked matches are never filled. Insecure-http matches are filled
                // only when the request sets allowInsecureHttp to true.
                if (transport == "downgrade-blocked") status = "downgrade-blocked";
                else if (transport == "insecure-http" && !Boolean(request, "allowInsecureHttp")) status = "insecure-http";
                else if (candidate is not null)
                {
                    // The match list carries masked data only, so the full item is fetched here
                    // before the secret values are copied into the payload.
                    var detail = PassaryCoreBridge.ItemDetail(context.SessionId!.Value, itemId);
                    if (detail.Ok && detail.Item is not null)
                    {
                        payload = BuildFillPayload(context.SessionId.Value, detail.Item, request);
                        status = payload is null ? "not-found" : "unlocked";
                    }
                }
            }
        }
        return new(Response("PASSARY_EXTENSION_FILL_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["status"] = status,
            ["payload"] = payload
        }), false);
    }

    /// <summary>
    /// Creates a new login only when the target is valid, the password is not blank and the host is
    /// not excluded. Otherwise the status stays "invalid" and nothing changes.
    /// </summary>
    private NativeExtensionBridgeResult Save(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var password = String(request, "password") ?? "";
        var status = "invalid";
        var changed = false;
        if (target is not null && !string.IsNullOrWhiteSpace(password) && !IsExcluded(context.SessionId!.Value, target.Hostname))
        {
            var username = (String(request, "username") ?? "").Trim();
            var name = target.Hostname.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? target.Hostname[4..] : target.Hostname;
            // The origin is written both as the primary URL and as the single entry of the URL
            // list, each with exact-host matching.
            var created = PassaryCoreBridge.AddItem(context.SessionId.Value, new ItemEditInput(null, name, "login", username, password,
                target.Origin, "exact-host", [], [], [], null, [], null, false, null, [], false, null, null, [], [new(null, target.Origin, "exact-host", null, null, 0)], null, null));
            status = created.Ok ? "saved" : "invalid";
            changed = created.Ok;
        }
        return new(Response("PASSARY_EXTENSION_SAVE_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["status"] = status
        }), changed, changed ? "Login captured by the paired browser extension. Save the vault to persist it." : null);
    }

    /// <summary>
    /// The target item must be a login that LookupMatches returns for this page. It is then re-read
    /// and rechecked as a login before the password is replaced.
    /// </summary>
    private NativeExtensionBridgeResult Update(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var itemId = String(request, "itemId") ?? "";
        var password = String(request, "password") ?? "";
        var status = "invalid";
        var changed = false;
        if (target is not null && !string.IsNullOrWhiteSpace(password) && !IsExcluded(context.SessionId!.Value, target.Hostname))
        {
            var candidate = LookupMatches(context.SessionId!.Value, target, request).OfType<JsonObject>()
                .FirstOrDefault(candidate => String(candidate, "itemId") == itemId && String(candidate, "itemType") == "login");
            if (candidate is null) status = "not-found";
            else
            {
                var detail = PassaryCoreBridge.ItemDetail(context.SessionId.Value, itemId);
                if (!detail.Ok || detail.Item is null || detail.Item.Type != "login") status = "not-found";
                else
                {
                    var username = (String(request, "username") ?? "").Trim();
                    // A blank submitted username keeps the stored one. FromDetail copies every
                    // other field of the item unchanged.
                    var updated = PassaryCoreBridge.UpdateItem(context.SessionId.Value, itemId,
                        FromDetail(detail.Item, string.IsNullOrEmpty(username) ? detail.Item.Username : username, password));
                    status = updated.Ok ? "updated" : "invalid";
                    changed = updated.Ok;
                }
            }
        }
        return new(Response("PASSARY_EXTENSION_UPDATE_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["itemId"] = itemId,
            ["status"] = status
        }), changed, changed ? "Login updated by the paired browser extension. Save the vault to persist it." : null);
    }

    /// <summary>
    /// Adds the page origin to an existing login. This happens only when the submitted username
    /// (trimmed, case-insensitive) and the exact password equal the stored ones, and the item does
    /// not already match this page.
    /// </summary>
    private NativeExtensionBridgeResult AddUri(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var itemId = String(request, "itemId") ?? "";
        var username = (String(request, "username") ?? "").Trim();
        var password = String(request, "password") ?? "";
        var status = "invalid";
        var changed = false;
        if (target is not null && !string.IsNullOrWhiteSpace(password) && !IsExcluded(context.SessionId!.Value, target.Hostname))
        {
            var currentEnvelope = PassaryCoreBridge.ItemDetail(context.SessionId!.Value, itemId);
            var current = currentEnvelope.Item;
            if (!currentEnvelope.Ok || current is null || current.Type != "login" || !string.Equals(current.Username?.Trim(), username, StringComparison.OrdinalIgnoreCase) || current.Password != password)
                status = "not-found";
            else if (LookupMatches(context.SessionId.Value, target, request).OfType<JsonObject>().Any(candidate => String(candidate, "itemId") == itemId))
                status = "already-present";
            else
            {
                var urls = (current.Urls.Length > 0 ? current.Urls
                    : string.IsNullOrWhiteSpace(current.Url) ? Array.Empty<VaultUrlEditorItem>()
                    : [new(null, current.Url, current.PrimaryUrlMatchMode, null, null, 0)])
                    .Append(new(null, target.Origin, "exact-host", null, null, 0)).ToArray();
                var updated = PassaryCoreBridge.UpdateItem(context.SessionId.Value, itemId, FromDetail(current, urls: urls));
                status = updated.Ok ? "added" : "invalid";
                changed = updated.Ok;
            }
        }
        return new(Response("PASSARY_EXTENSION_ADD_URI_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["itemId"] = itemId,
            ["status"] = status
        }), changed, changed ? "Login address added by the paired browser extension. Save the vault to persist it." : null);
    }

    /// <summary>
    /// Adds the target hostname to settings.autofill.excludedHosts, or removes it. The hostname is
    /// already lowercased by ParseTarget, matching ExcludedHosts' normalisation.
    /// </summary>
    private NativeExtensionBridgeResult SetSitePolicy(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var excluded = Boolean(request, "excluded");
        var status = "invalid";
        var changed = false;
        if (target is not null)
        {
            var settingsEnvelope = PassaryCoreBridge.VaultSettings(context.SessionId!.Value);
            if (settingsEnvelope.Ok && settingsEnvelope.Settings is not null)
            {
                var existing = ExcludedHosts(settingsEnvelope.Settings);
                // Adding a host that is already listed leaves the count unchanged, because of
                // Distinct.
                var hosts = excluded ? existing.Append(target.Hostname).Distinct(StringComparer.Ordinal).ToArray()
                    : existing.Where(host => host != target.Hostname).ToArray();
                // ExcludedHosts returns at most 250 entries. Adding a 251st new host fails this
                // check, leaves the status "invalid" and writes nothing. Removals always pass.
                if (hosts.Length <= 250)
                {
                    // Works on deep clones, so the settings object returned by VaultSettings is
                    // not modified if the update fails.
                    var settings = settingsEnvelope.Settings.DeepClone().AsObject();
                    var autofill = (settings["autofill"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
                    autofill["excludedHosts"] = new JsonArray(hosts.Select(host => JsonValue.Create(host)).ToArray());
                    settings["autofill"] = autofill;
                    var updated = PassaryCoreBridge.UpdateVaultSettings(context.SessionId.Value, settings);
                    status = updated.Ok ? "updated" : "invalid";
                    changed = updated.Ok;
                }
            }
        }
        return new(Response("PASSARY_EXTENSION_SITE_POLICY_UPDATE_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["status"] = status,
            ["sitePolicy"] = new JsonObject
            {
                ["hostname"] = target?.Hostname ?? String(request, "hostname") ?? "",
                ["excluded"] = status == "updated" ? excluded : target is not null && IsExcluded(context.SessionId!.Value, target.Hostname)
            }
        }), changed, changed ? "Browser autofill policy updated. Save the vault to persist it." : null);
    }

    /// <summary>
    /// Classifies a submitted form against the logins that match this page and recommends save,
    /// update, add-uri or none. It never changes the vault.
    /// </summary>
    private NativeExtensionBridgeResult Analyze(NativeExtensionVaultContext context, JsonObject request)
    {
        var target = ParseTarget(request);
        var username = (String(request, "username") ?? "").Trim();
        var password = String(request, "password") ?? "";
        var status = target is not null && !string.IsNullOrWhiteSpace(password) && !IsExcluded(context.SessionId!.Value, target.Hostname) ? "unlocked" : "invalid";
        JsonNode? analysis = null;
        if (status == "unlocked" && target is not null)
        {
            // Collects distinct login item ids from the page matches and loads the full item for
            // each one. Items whose detail cannot be loaded are dropped.
            var details = LookupMatches(context.SessionId!.Value, target, request).OfType<JsonObject>()
                .Where(candidate => String(candidate, "itemType") == "login")
                .Select(candidate => String(candidate, "itemId")!)
                .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal)
                .Select(id => PassaryCoreBridge.ItemDetail(context.SessionId!.Value, id).Item).Where(item => item is not null).Cast<ItemDetail>().ToArray();
            var usernameMatches = string.IsNullOrEmpty(username) ? Array.Empty<ItemDetail>() : details.Where(item => string.Equals(item.Username?.Trim(), username, StringComparison.OrdinalIgnoreCase)).ToArray();
            var exact = usernameMatches.FirstOrDefault(item => item.Password == password);
            var passwordMatches = details.Where(item => item.Password == password).ToArray();
            if (exact is not null) analysis = Analysis("already-saved", "none", [exact.Id]);
            else if (string.IsNullOrEmpty(username) && String(request, "formKind") == "password-change")
                analysis = passwordMatches.Length > 0 ? Analysis("already-saved", "none", passwordMatches.Select(item => item.Id))
                    : details.Length == 1 ? Analysis("password-change", "update", [details[0].Id])
                    : details.Length > 1 ? Analysis("ambiguous-existing", "update", details.Select(item => item.Id)) : null;
            // When no page match exists at all, logins elsewhere in the vault with the same
            // credentials are tried as uri-addition candidates. Only if there are none does the
            // result become a plain new-login.
            analysis ??= usernameMatches.Length is 1 ? Analysis("password-change", "update", [usernameMatches[0].Id])
                : usernameMatches.Length > 1 ? Analysis("ambiguous-existing", "update", usernameMatches.Select(item => item.Id))
                : details.Length == 0 ? UriAdditionAnalysis(context.SessionId!.Value, username, password) ?? Analysis("new-login", "save", [])
                : Analysis("new-login", "save", details.Select(item => item.Id));
        }
        return new(Response("PASSARY_EXTENSION_SUBMISSION_ANALYSIS_RESPONSE", RequiredString(request, "requestId"), new()
        {
            ["origin"] = String(request, "origin") ?? "",
            ["hostname"] = String(request, "hostname") ?? "",
            ["status"] = status,
            ["analysis"] = analysis
        }), false);
    }

    /// <summary>
    /// Scans at most the first 500 login summaries and loads each one's detail. It keeps those
    /// whose trimmed username (case-insensitive) and exact password equal the submission, and stops
    /// at 50 candidates.
    /// </summary>
    private JsonObject? UriAdditionAnalysis(ulong sessionId, string username, string password)
    {
        var summaries = PassaryCoreBridge.ItemSummaries(sessionId).Items ?? [];
        var candidates = new JsonArray();
        foreach (var summary in summaries.Where(item => item.Type == "login").Take(500))
        {
            var detail = PassaryCoreBridge.ItemDetail(sessionId, summary.Id).Item;
            if (detail is null || !string.Equals(detail.Username?.Trim(), username, StringComparison.OrdinalIgnoreCase) || detail.Password != password) continue;
            // Falls back to the fixed label when the saved Url is empty or cannot be parsed.
            var hostname = ParseSavedHostname(detail.Url) ?? "Saved login";
            candidates.Add(new JsonObject
            {
                ["itemId"] = detail.Id,
                ["name"] = detail.Name,
                ["username"] = MaskUsername(detail.Username),
                ["hasPassword"] = !string.IsNullOrEmpty(detail.Password),
                ["hasTotp"] = detail.HasTotp,
                ["matchedHostname"] = hostname,
                ["matchType"] = "exact",
                ["itemType"] = "login",
                ["transport"] = "secure",
                ["canFill"] = false,
                ["availableFields"] = AvailableLoginFields(detail)
            });
            if (candidates.Count >= 50) break;
        }
        // Returning null lets Analyze fall through to new-login.
        if (candidates.Count == 0) return null;
        var ids = new JsonArray(candidates.OfType<JsonObject>().Select(candidate => JsonValue.Create(String(candidate, "itemId"))!).ToArray());
        return new()
        {
            ["classification"] = "uri-addition",
            ["recommendedAction"] = "add-uri",
            ["matchedItemIds"] = ids,
            ["uriCandidates"] = candidates
        };
    }

    /// <summary>
    /// Queries the core's autofill candidates for the target URL and turns each into a masked
    /// match. Exact matches come before parent-domain ones, and rich card and identity matches
    /// follow. The result is capped at 500 entries.
    /// </summary>
    private JsonArray LookupMatches(ulong sessionId, Target target, JsonObject request)
    {
        var identifiers = new[] { new AutofillServiceIdentifier("url", target.Url) };
        var candidates = PassaryCoreBridge.AutofillCandidates(sessionId, identifiers, "any").Items ?? [];
        var exact = new List<JsonNode?>();
        var parent = new List<JsonNode?>();
        foreach (var candidate in candidates)
        {
            var detail = PassaryCoreBridge.ItemDetail(sessionId, candidate.ItemId).Item;
            // Candidates whose item detail cannot be loaded are skipped. The detail is needed for
            // the available-field list and the fallback hostname.
            if (detail is null) continue;
            var fields = AvailableLoginFields(detail);
            var value = new JsonObject
            {
                ["itemId"] = candidate.ItemId,
                ["name"] = candidate.Name,
                ["username"] = MaskUsername(candidate.Username),
                ["hasPassword"] = candidate.HasPassword,
                ["hasTotp"] = candidate.HasTotp,
                ["matchedHostname"] = candidate.ServiceIdentifiers.FirstOrDefault(identifier => identifier.Kind == "domain")?.Identifier
                    ?? ParseSavedHostname(detail.Url) ?? target.Hostname,
                ["matchType"] = candidate.MatchType == "parent-domain" ? "parent-domain" : "exact",
                ["itemType"] = "login",
                ["transport"] = candidate.Transport,
                ["canFill"] = candidate.Transport == "secure",
                ["availableFields"] = fields
            };
            (candidate.MatchType == "parent-domain" ? parent : exact).Add(value);
        }
        // RichMatches is an iterator and Take is lazy, so card and identity items stop being
        // loaded once 500 entries are collected.
        return new JsonArray(exact.Concat(parent).Concat(RichMatches(sessionId, target, request)).Take(500).ToArray());
    }

    /// <summary>
    /// Adds payment-card and identity items only when formKinds names them or "mixed". Nothing is
    /// fetched until the sequence is enumerated.
    /// </summary>
    private IEnumerable<JsonNode?> RichMatches(ulong sessionId, Target target, JsonObject request)
    {
        var formKinds = Strings(request, "formKinds");
        var requestedNames = Strings(request, "fieldNames");
        var includeCards = formKinds.Contains("payment-card") || formKinds.Contains("mixed");
        var includeIdentities = formKinds.Contains("identity") || formKinds.Contains("mixed");
        if (!includeCards && !includeIdentities) yield break;
        var summaries = PassaryCoreBridge.ItemSummaries(sessionId).Items ?? [];
        foreach (var summary in summaries)
        {
            // Skips every type other than payment-card or identity, and any of those two types the
            // form did not ask for.
            if ((summary.Type == "payment-card" && !includeCards) || (summary.Type == "identity" && !includeIdentities) ||
                summary.Type is not "payment-card" and not "identity") continue;
            var detail = PassaryCoreBridge.ItemDetail(sessionId, summary.Id).Item;
            if (detail is null) continue;
            var available = summary.Type == "payment-card" ? AvailableCardFields(detail) : AvailableIdentityFields(detail);
            if (AvailableCustomFields(detail).Count > 0) available.Add("custom");
            // When fieldNames is given, only the field tokens it names count. An item left with no
            // tokens is omitted.
            if (requestedNames.Length > 0) available = available.Where(value => requestedNames.Contains(value, StringComparer.Ordinal)).ToList();
            if (available.Count == 0) continue;
            // Transport comes from the page URL's scheme, not from the stored item, because these
            // items are offered to any detected form.
            var transport = target.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "insecure-http" : "secure";
            yield return new JsonObject
            {
                ["itemId"] = detail.Id,
                ["name"] = detail.Name,
                ["username"] = null,
                ["hasPassword"] = false,
                ["hasTotp"] = false,
                ["matchedHostname"] = "Detected form",
                ["matchType"] = "global",
                ["itemType"] = summary.Type,
                ["transport"] = transport,
                ["canFill"] = transport == "secure",
                ["availableFields"] = StringArray(available)
            };
        }
    }

    /// <summary>
    /// Each piece is opt-in through requestedFields. Username and password are null unless their
    /// flag is true, TOTP is generated only for items that have it, and "fields" is added only when
    /// at least one value is non-empty.
    /// </summary>
    private JsonObject? BuildFillPayload(ulong sessionId, ItemDetail detail, JsonObject request)
    {
        var requested = request["requestedFields"] as JsonObject ?? [];
        string? totp = null;
        if (Boolean(requested, "totp") && detail.HasTotp)
            totp = PassaryCoreBridge.TotpCode(sessionId, detail.Id, null).Code;
        var fields = new JsonArray();
        if (Boolean(requested, "card") && detail.Type == "payment-card") AppendCardFields(fields, TypeFields(detail));
        if (Boolean(requested, "identity") && detail.Type == "identity") AppendIdentityFields(fields, TypeFields(detail));
        if (Boolean(requested, "custom"))
        {
            // Uses the same filter as AvailableCustomFields, so only advertised custom fields are
            // returned, keyed by their trimmed autofill name.
            foreach (var field in detail.CustomFields.Where(field => field.Type == "autofill" && !string.IsNullOrWhiteSpace(field.AutofillName)
                && !string.IsNullOrEmpty(field.Value)))
                fields.Add(new JsonObject { ["field"] = "custom", ["name"] = field.AutofillName.Trim(), ["label"] = field.Label, ["value"] = field.Value });
        }
        var payload = new JsonObject
        {
            ["itemId"] = detail.Id,
            ["username"] = Boolean(requested, "username") ? detail.Username : null,
            ["password"] = Boolean(requested, "password") ? detail.Password : null,
            ["totp"] = totp
        };
        if (fields.Count > 0) payload["fields"] = fields;
        return payload;
    }

    private void RefreshPairings(NativeExtensionVaultContext context)
    {
        // Without a session there is nothing to authenticate against. The remembered ids and
        // legacy flag stay as they were.
        if (context.SessionId is not { } sessionId)
        {
            activePairings = Array.Empty<BrowserExtensionPairing>();
            return;
        }
        var settings = PassaryCoreBridge.VaultSettings(sessionId);
        if (!settings.Ok || settings.Settings is null)
        {
            activePairings = Array.Empty<BrowserExtensionPairing>();
            return;
        }
        activePairings = MainWindow.ReadExtensionPairings(settings.Settings);
        // Version-2 pairings are reported by id and version-1 pairings only as a yes/no flag. Both
        // are remembered for status replies while locked.
        lastPairingIds = activePairings.Where(pairing => pairing.ProtocolVersion == 2).Select(pairing => pairing.Id).ToArray();
        lastLegacyPairing = activePairings.Any(pairing => pairing.ProtocolVersion == 1);
    }

    /// <summary>
    /// Counts as unlocked only when both SessionId and VaultId are present. Otherwise vault,
    /// session and file fields are null, and the paired information comes from the values
    /// remembered at the last refresh.
    /// </summary>
    private JsonObject StatusResponse(NativeExtensionVaultContext context, string requestId)
    {
        var unlocked = context.SessionId is not null && context.VaultId is not null;
        var value = new JsonObject
        {
            ["source"] = MessageSource,
            ["protocolVersion"] = ProtocolVersion,
            ["type"] = "PASSARY_EXTENSION_BRIDGE_STATUS",
            ["bridgeId"] = bridgeId,
            ["vaultId"] = unlocked ? context.VaultId : null,
            ["sessionId"] = unlocked ? $"{context.VaultId}:{context.SessionId}" : null,
            ["fileName"] = unlocked ? context.FileName : null,
            ["status"] = unlocked ? "unlocked" : "locked",
            ["capabilities"] = new JsonObject { ["supported"] = StringArray(Capabilities) },
            ["paired"] = unlocked ? activePairings.Any(pairing => pairing.ProtocolVersion == 1) : lastLegacyPairing,
            ["pairedInstallationIds"] = StringArray(unlocked ? activePairings.Where(pairing => pairing.ProtocolVersion == 2).Select(pairing => pairing.Id) : lastPairingIds)
        };
        if (!string.IsNullOrWhiteSpace(requestId)) value["requestId"] = requestId;
        return value;
    }

    /// <summary>
    /// Builds the common envelope and then copies the handler's values on top. A value key equal to
    /// a header key replaces the header.
    /// </summary>
    private JsonObject Response(string type, string requestId, JsonObject values)
    {
        var response = new JsonObject
        {
            ["source"] = MessageSource,
            ["protocolVersion"] = ProtocolVersion,
            ["type"] = type,
            ["bridgeId"] = bridgeId,
            ["requestId"] = requestId
        };
        // Each value is deep-cloned because a JsonNode can have only one parent, and the source
        // object still owns the originals.
        foreach (var property in values) response[property.Key] = property.Value?.DeepClone();
        return response;
    }

    private static JsonObject Analysis(string classification, string action, IEnumerable<string> itemIds) => new()
    {
        ["classification"] = classification,
        ["recommendedAction"] = action,
        ["matchedItemIds"] = StringArray(itemIds)
    };

    /// <summary>
    /// Copies an item into an edit input, replacing the username, password or URL list only when a
    /// non-null override is passed.
    /// </summary>
    private static ItemEditInput FromDetail(ItemDetail detail, string? username = null, string? password = null,
        VaultUrlEditorItem[]? urls = null) => new(detail.Id, detail.Name, detail.Type, username ?? detail.Username,
        password ?? detail.Password, detail.Url, detail.PrimaryUrlMatchMode, detail.AdditionalUrlLines, detail.CustomFieldLines,
        detail.TypeFieldLines, detail.Notes, detail.Tags, detail.FolderId, detail.Favorite, null,
        detail.AdditionalTotpLines, false, detail.ExpiresAt, detail.ReminderAt, detail.RelatedItemIds,
        urls ?? detail.Urls, detail.TotpConfigs, detail.CustomFields);

    private static Target? ParseTarget(JsonObject request)
    {
        var origin = String(request, "origin");
        var hostname = String(request, "hostname")?.Trim().ToLowerInvariant();
        var rawUrl = String(request, "url") ?? origin;
        // Rejects the request when origin or hostname is blank, either URI is not absolute
        // http/https, the URL's origin differs from the given origin, or the URL host differs from
        // the hostname.
        if (string.IsNullOrWhiteSpace(origin) || string.IsNullOrWhiteSpace(hostname) ||
            !Uri.TryCreate(origin, UriKind.Absolute, out var originUri) || !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            originUri.Scheme is not ("http" or "https") || uri.Scheme is not ("http" or "https") ||
            !Origin(originUri).Equals(origin, StringComparison.Ordinal) || !Origin(originUri).Equals(Origin(uri), StringComparison.Ordinal) ||
            !uri.Host.Equals(hostname, StringComparison.OrdinalIgnoreCase)) return null;
        return new(Origin(uri), hostname, uri.AbsoluteUri);
    }

    private static string Origin(Uri value) => value.IsDefaultPort ? $"{value.Scheme}://{value.Host}" : $"{value.Scheme}://{value.Host}:{value.Port}";

    /// <summary>
    /// Reads the vault settings on every call. Unreadable settings count as not excluded.
    /// </summary>
    private static bool IsExcluded(ulong sessionId, string hostname)
    {
        var settings = PassaryCoreBridge.VaultSettings(sessionId);
        return settings.Ok && settings.Settings is not null &&
            ExcludedHosts(settings.Settings).Contains(hostname, StringComparer.Ordinal);
    }

    /// <summary>
    /// Hosts are trimmed and lowercased. Blank entries and entries over 253 characters are dropped,
    /// duplicates are removed, and only the first 250 are kept.
    /// </summary>
    private static string[] ExcludedHosts(JsonObject settings) =>
        settings["autofill"] is JsonObject autofill && autofill["excludedHosts"] is JsonArray values
            ? values.Select(value => value?.GetValue<string>().Trim().ToLowerInvariant()).Where(value => !string.IsNullOrWhiteSpace(value) && value!.Length <= 253)
                .Distinct(StringComparer.Ordinal).Take(250).Cast<string>().ToArray() : [];

    /// <summary>
    /// Field tokens the extension may request for a login. Custom is listed only when at least one
    /// usable custom field exists.
    /// </summary>
    private static JsonArray AvailableLoginFields(ItemDetail detail)
    {
        var fields = new List<string>();
        if (!string.IsNullOrEmpty(detail.Username)) fields.Add("username");
        if (!string.IsNullOrEmpty(detail.Password)) fields.Add("current-password");
        if (detail.HasTotp) fields.Add("one-time-code");
        if (AvailableCustomFields(detail).Count > 0) fields.Add("custom");
        return StringArray(fields);
    }

    /// <summary>
    /// A custom field is usable only when it is of the autofill type, has a non-blank autofill name
    /// and has a non-empty value.
    /// </summary>
    private static List<VaultCustomFieldEditorItem> AvailableCustomFields(ItemDetail detail) => detail.CustomFields
            .Where(field => field.Type == "autofill" && !string.IsNullOrWhiteSpace(field.AutofillName)
                && !string.IsNullOrEmpty(field.Value)).ToList();

    /// <summary>
    /// The combined cc-exp token is offered only when both month and year are present.
    /// </summary>
    private static List<string> AvailableCardFields(ItemDetail detail)
    {
        var fields = TypeFields(detail);
        var output = new List<string>();
        AddAvailable(output, fields, "Cardholder name", "cc-name");
        AddAvailable(output, fields, "Number", "cc-number");
        AddAvailable(output, fields, "Expiry month", "cc-exp-month");
        AddAvailable(output, fields, "Expiry year", "cc-exp-year");
        if (Has(fields, "Expiry month") && Has(fields, "Expiry year")) output.Add("cc-exp");
        AddAvailable(output, fields, "Security code", "cc-csc");
        return output;
    }

    /// <summary>
    /// Composite tokens are offered when any of their parts exists. Country is offered under both
    /// tokens.
    /// </summary>
    private static List<string> AvailableIdentityFields(ItemDetail detail)
    {
        var fields = TypeFields(detail);
        var output = new List<string>();
        foreach (var mapping in new (string Name, string Target)[]
        { ("Title", "honorific-prefix"), ("First name", "given-name"), ("Middle name", "additional-name"),
          ("Last name", "family-name"), ("Company", "organization"), ("Email", "email"), ("Phone", "tel"),
          ("Address1", "address-line1"), ("Address2", "address-line2"), ("Address3", "address-line3"),
          ("City", "address-level2"), ("State", "address-level1"), ("Postal code", "postal-code") })
            AddAvailable(output, fields, mapping.Name, mapping.Target);
        if (Has(fields, "First name") || Has(fields, "Middle name") || Has(fields, "Last name")) output.Add("name");
        if (Has(fields, "Address1") || Has(fields, "Address2") || Has(fields, "Address3")) output.Add("street-address");
        if (Has(fields, "Country")) output.AddRange(["country", "country-name"]);
        return output;
    }

    private static void AppendCardFields(JsonArray output, IReadOnlyDictionary<string, string> fields)
    {
        AddField(output, "cc-name", Value(fields, "Cardholder name"));
        AddField(output, "cc-number", Value(fields, "Number"));
        var month = Value(fields, "Expiry month");
        var year = Value(fields, "Expiry year");
        AddField(output, "cc-exp-month", month);
        AddField(output, "cc-exp-year", year);
        // Month is left-padded to two digits and the year cut to its last two digits, so "3" and
        // "2027" give "03/27". A one-digit year is kept as is.
        if (month.Length > 0 && year.Length > 0) AddField(output, "cc-exp", $"{month.PadLeft(2, '0')}/{year[^Math.Min(2, year.Length)..]}");
        AddField(output, "cc-csc", Value(fields, "Security code"));
    }

    private static void AppendIdentityFields(JsonArray output, IReadOnlyDictionary<string, string> fields)
    {
        foreach (var mapping in new (string Name, string Target)[]
        { ("Title", "honorific-prefix"), ("First name", "given-name"), ("Middle name", "additional-name"),
          ("Last name", "family-name"), ("Company", "organization"), ("Email", "email"), ("Phone", "tel"),
          ("Address1", "address-line1"), ("Address2", "address-line2"), ("Address3", "address-line3"),
          ("City", "address-level2"), ("State", "address-level1"), ("Postal code", "postal-code") })
            AddField(output, mapping.Target, Value(fields, mapping.Name));
        // Empty parts are skipped, so "First", "" and "Last" give "First Last".
        var name = string.Join(" ", new[] { Value(fields, "First name"), Value(fields, "Middle name"), Value(fields, "Last name") }.Where(value => value.Length > 0));
        AddField(output, "name", name);
        // Address lines are joined with newlines, again skipping empty ones.
        var street = string.Join("\n", new[] { Value(fields, "Address1"), Value(fields, "Address2"), Value(fields, "Address3") }.Where(value => value.Length > 0));
        AddField(output, "street-address", street);
        var country = Value(fields, "Country");
        AddField(output, "country", country);
        AddField(output, "country-name", country);
    }

    /// <summary>
    /// Splits each line on its first " = ". Lines without it are dropped, so "Number = 12 = 34"
    /// gives key "Number" and value "12 = 34". Keys are matched case-insensitively, and a repeated
    /// key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> TypeFields(ItemDetail detail) => detail.TypeFieldLines
        .Select(line => line.Split(" = ", 2)).Where(parts => parts.Length == 2)
        .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
        .ToDictionary(group => group.Key, group => group.Last()[1], StringComparer.OrdinalIgnoreCase);

    private static void AddAvailable(List<string> output, IReadOnlyDictionary<string, string> fields, string name, string target)
    {
        if (Has(fields, name)) output.Add(target);
    }

    /// <summary>
    /// A missing key reads as empty, so absent and blank fields are treated alike. AddField writes
    /// nothing for an empty value.
    /// </summary>
    private static bool Has(IReadOnlyDictionary<string, string> fields, string name) => Value(fields, name).Length > 0;
    private static string Value(IReadOnlyDictionary<string, string> fields, string name) => fields.TryGetValue(name, out var value) ? value : "";
    private static void AddField(JsonArray output, string field, string value) { if (!string.IsNullOrEmpty(value)) output.Add(new JsonObject { ["field"] = field, ["value"] = value }); }

    /// <summary>
    /// Keeps the first two and last characters of the trimmed name, so "alice" becomes "al***e".
    /// Names of three characters or fewer, such as "bob", are returned unchanged.
    /// </summary>
    private static string? MaskUsername(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        return trimmed.Length <= 3 ? trimmed : $"{trimmed[..2]}***{trimmed[^1]}";
    }

    private static string? ParseSavedHostname(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return Uri.TryCreate(value.Contains("://", StringComparison.Ordinal) ? value : "https://" + value, UriKind.Absolute, out var uri)
            ? uri.Host.ToLowerInvariant() : null;
    }

    /// <summary>
    /// A missing or non-integer protocolVersion reads as 0 and fails the check.
    /// </summary>
    private static bool HasBase(JsonObject value) => String(value, "source") == MessageSource && Int32(value, "protocolVersion") == ProtocolVersion
        && !string.IsNullOrWhiteSpace(String(value, "type")) && !string.IsNullOrWhiteSpace(String(value, "requestId"));
    /// <summary>
    /// Error replies carry no requestId.
    /// </summary>
    private static NativeExtensionBridgeResult Error(string code) => new(new JsonObject
    {
        ["source"] = MessageSource, ["protocolVersion"] = ProtocolVersion, ["type"] = "PASSARY_NATIVE_HOST_ERROR", ["error"] = code
    });
    private static JsonArray StringArray(IEnumerable<string> values) => new(values.Select(value => JsonValue.Create(value)).ToArray());
    /// <summary>
    /// The throw is caught by Handle and turned into "authentication-failed".
    /// </summary>
    private static string RequiredString(JsonObject value, string property) => String(value, property) ?? throw new InvalidOperationException("Missing " + property + ".");
    /// <summary>
    /// Only JSON string values are returned. Numbers, objects and missing keys give null.
    /// </summary>
    private static string? String(JsonObject value, string property) => value[property] is JsonValue node && node.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// Only a literal true counts. A missing key, false or a non-boolean all give false.
    /// </summary>
    private static bool Boolean(JsonObject value, string property) => value[property] is JsonValue node && node.TryGetValue<bool>(out var flag) && flag;
    private static int Int32(JsonObject value, string property) => value[property] is JsonValue node && node.TryGetValue<int>(out var number) ? number : 0;
    private static string[] Strings(JsonObject value, string property) => value[property] is JsonArray values
        ? values.Select(node => node?.GetValue<string>()).OfType<string>().ToArray() : [];

    /// <summary>
    /// Origin is normalised, Hostname is trimmed and lowercased, and Url is the absolute form of
    /// the submitted URL.
    /// </summary>
    private sealed record Target(string Origin, string Hostname, string Url);
}
