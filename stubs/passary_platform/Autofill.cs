// Stand-in for passary_platform's autofill matching (see Exports.cs): logins are matched to the
// page's address by their website rules.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// autofill.queryCandidates and autofill.revealCredential. The page is named by service
/// identifiers (kind "url" or "domain"). Each website of an active login is matched by its mode:
/// exact-host, host-and-subdomains, base-domain (the last two labels of the host), or the
/// advanced exact-url and url-prefix. A match on the same host is "exact", on a subdomain of the
/// saved site "parent-domain". Only a page served over https can be filled ("secure"); http is
/// "insecure-http". A credential is revealed only for an item that matches the page.
/// </summary>
static class Autofill
{
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["autofill.queryCandidates"] = payload =>
        {
            var session = Engine.Session(payload);
            var pages = Pages(payload);
            return new JsonObject
            {
                ["candidates"] = new JsonArray(Active(session).Where(item => Text(item, "type") is null or "login")
                    .Select(item => (item, match: Match(item, pages)))
                    .Where(candidate => candidate.match is not null)
                    .Select(candidate => (JsonNode)Candidate(candidate.item, candidate.match!.Value))
                    .ToArray())
            };
        };
        Engine.Operations["autofill.revealCredential"] = payload =>
        {
            var item = Engine.ItemById(Engine.Session(payload), Engine.RequiredString(payload, "itemId"));
            if (item["deletedAt"] is not null || Match(item, Pages(payload)) is null)
                throw new EngineException("The item does not match the requesting site.");
            return new JsonObject
            {
                ["itemId"] = Text(item, "id"),
                ["username"] = Text(item, "username"),
                ["password"] = Text(item, "password"),
                ["code"] = null,
                ["validForSeconds"] = null
            };
        };
    }

    readonly record struct Page(string Identifier, Uri Uri);
    readonly record struct PageMatch(Page Page, string Host, string Type);

    static Page[] Pages(JsonObject payload) =>
        Engine.ObjectsIn(payload, "serviceIdentifiers")
            .Select(identifier => Text(identifier, "kind") is "url" or "domain" && Text(identifier, "identifier") is { } value
                && Url(Text(identifier, "kind") == "domain" ? "https://" + value : value) is { } uri
                ? new Page(value, uri) : (Page?)null)
            .OfType<Page>()
            .ToArray();

    /// <summary>The item's best website match for any of the pages: exact before parent-domain.</summary>
    static PageMatch? Match(JsonObject item, Page[] pages)
    {
        var websites = Engine.ObjectsIn(item, "urls").ToList();
        if (websites.Count == 0 && Text(item, "url") is { } url)
            websites.Add(new JsonObject
            {
                ["url"] = url,
                ["matchMode"] = item["matchSubdomains"]?.GetValue<bool>() == true ? "host-and-subdomains" : "exact-host"
            });
        return websites.SelectMany(website => pages.Select(page => Match(website, page)))
            .Where(match => match is not null)
            .OrderBy(match => match!.Value.Type == "exact" ? 0 : 1)
            .FirstOrDefault();
    }

    static PageMatch? Match(JsonObject website, Page page)
    {
        var saved = Text(website, "url");
        var host = Url(saved)?.Host.ToLowerInvariant();
        var pageHost = page.Uri.Host.ToLowerInvariant();
        if (host is null) return null;
        var mode = Text(website, "matchMode") == "advanced" ? Text(website, "advancedMatchType") : Text(website, "matchMode");
        var pattern = Text(website, "advancedPattern") ?? saved!;
        var matched = mode switch
        {
            "exact-url" => page.Uri.AbsoluteUri.TrimEnd('/') == (Url(pattern)?.AbsoluteUri.TrimEnd('/') ?? pattern),
            "url-prefix" => page.Uri.AbsoluteUri.StartsWith(Url(pattern)?.AbsoluteUri ?? pattern, StringComparison.OrdinalIgnoreCase),
            "host-and-subdomains" => pageHost == host || pageHost.EndsWith("." + host, StringComparison.Ordinal),
            "base-domain" => BaseDomain(pageHost) == BaseDomain(host),
            _ => pageHost == host
        };
        return matched ? new PageMatch(page, host, pageHost == host ? "exact" : "parent-domain") : null;
    }

    static string BaseDomain(string host) =>
        System.Net.IPAddress.TryParse(host, out _) ? host : string.Join('.', host.Split('.').TakeLast(2));

    static JsonObject Candidate(JsonObject item, PageMatch match)
    {
        var transport = match.Page.Uri.Scheme switch { "https" => "secure", "http" => "insecure-http", _ => "unknown" };
        return new JsonObject
        {
            ["itemId"] = Text(item, "id"),
            ["name"] = Text(item, "name"),
            ["username"] = Text(item, "username"),
            ["hasPassword"] = Text(item, "password") is not null,
            ["hasTotp"] = Engine.HasTotp(item),
            ["serviceIdentifiers"] = new JsonArray(
                new JsonObject { ["kind"] = "domain", ["identifier"] = match.Host },
                new JsonObject { ["kind"] = "url", ["identifier"] = Text(item, "url") ?? "https://" + match.Host }),
            ["matchedIdentifier"] = match.Page.Identifier,
            ["matchType"] = match.Type,
            ["transport"] = transport,
            ["canFill"] = transport == "secure"
        };
    }
}
