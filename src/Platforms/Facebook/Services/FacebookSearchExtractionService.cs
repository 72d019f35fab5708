/*
 * Runs one extraction pass over whatever results page the embedded WebView2 already shows, without
 * navigating or scrolling, so the caller must load the search page first. ExtractAsync clamps the
 * limit, builds a self-contained JavaScript snippet with BuildScript, runs it in the page and
 * unwraps the returned JSON into BrowserSearchItem records. Each item is then classified again on
 * the C# side by DetectType, trimmed by Clean and turned into a FacebookSearchResult tagged with
 * the keyword and the source account. Between calls the class keeps only the browser reference and
 * the serializer options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;
using Microsoft.Web.WebView2.Wpf;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookSearchExtractionService
    {
        /// <summary>
        /// Browser control whose CoreWebView2 runs the script; CoreWebView2 can still be null
        /// before the control has initialised, which ExtractAsync checks on every call.
        /// </summary>
        private readonly WebView2 _webView;

        /// <summary>
        /// Case-insensitive matching lets the lowercase name, id and url keys emitted by the script
        /// bind to the PascalCase properties of BrowserSearchItem.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public FacebookSearchExtractionService(WebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        }

        /// <summary>
        /// Returns an empty list rather than throwing when the browser is not ready, the keyword is
        /// blank, the script returns nothing or parsing fails; accountId and accountName only label
        /// the results and may be null.
        /// </summary>
        public async Task<List<FacebookSearchResult>> ExtractAsync(
            string keyword,
            FacebookSearchType type,
            string accountId,
            string accountName,
            int maxResults = 100)
        {
            List<FacebookSearchResult> results = new();

            if (_webView.CoreWebView2 == null)
                return results;

            if (string.IsNullOrWhiteSpace(keyword))
                return results;

            // Keeps the script's cap within 1..500, so maxResults 0 becomes 1 and 900 becomes 500,
            // and the page never returns an unbounded array.
            int limit = Math.Clamp(maxResults, 1, 500);

            string script = BuildScript(type, limit);

            // ExecuteScriptAsync hands back the script's return value JSON-encoded, so the string
            // from JSON.stringify arrives wrapped as a quoted JSON string literal.
            string rawJson =
                await _webView.CoreWebView2.ExecuteScriptAsync(script);

            if (string.IsNullOrWhiteSpace(rawJson))
                return results;

            try
            {
                // The first pass undoes that outer encoding to recover the array text; the second
                // pass below parses the array itself.
                string? json =
                    JsonSerializer.Deserialize<string>(
                        rawJson,
                        _jsonOptions
                    );

                if (string.IsNullOrWhiteSpace(json))
                    return results;

                List<BrowserSearchItem>? items =
                    JsonSerializer.Deserialize<List<BrowserSearchItem>>(
                        json,
                        _jsonOptions
                    );

                if (items == null)
                    return results;

                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item.Url))
                        continue;

                    // The type is taken from the URL rather than from the request, so a group link
                    // found during a page search is still labelled Group.
                    var detectedType =
                        DetectType(item.Url, type);

                    // Links that match neither the group, page nor profile pattern are dropped
                    // here, even when the script let them through.
                    if (detectedType == FacebookSearchType.Unknown)
                        continue;

                    // CreatedAt uses local time at parsing, so every item in one pass carries
                    // nearly the same timestamp.
                    results.Add(new FacebookSearchResult
                    {
                        Keyword = keyword.Trim(),
                        Type = detectedType,
                        Name = Clean(item.Name),
                        FacebookId = Clean(item.Id),
                        Url = item.Url,
                        SourceAccountId = accountId ?? "",
                        SourceAccountName = accountName ?? "",
                        CreatedAt = DateTime.Now
                    });
                }

                return results;
            }
            catch
            {
                // Any failure while parsing discards the items gathered so far and yields an empty
                // list instead of a partial one.
                return new List<FacebookSearchResult>();
            }
        }

        /// <summary>
        /// Produces a standalone IIFE whose only inputs are the mode and the cap; the mode goes
        /// through JsonSerializer.Serialize so it is embedded as a quoted JavaScript string
        /// literal.
        /// </summary>
        private static string BuildScript(
            FacebookSearchType type,
            int maxResults)
        {
            // Unknown and any other type map to 'all', which accepts group, page and profile links
            // alike.
            string mode =
                type == FacebookSearchType.Page
                    ? "pages"
                    : type == FacebookSearchType.Group
                        ? "groups"
                        : "all";

            string modeJson =
                JsonSerializer.Serialize(mode);

            return
            "(function() {" +

            "var mode = " + modeJson + ";" +
            "var max = " + maxResults + ";" +

            "function clean(value) {" +
                "if (!value) return '';" +
                "return String(value)" +
                    ".replace(/\\s+/g, ' ')" +
                    ".trim();" +
            "}" +

            "function absolute(value) {" +
                "try {" +
                    "return new URL(value, location.origin).href;" +
                "}" +
                "catch(e) {" +
                    "return '';" +
                "}" +
            "}" +

            "function getId(url) {" +
                "try {" +
                    "var u = new URL(url);" +

                    "var id =" +
                        "u.searchParams.get('id') ||" +
                        "u.searchParams.get('group_id') ||" +
                        "'';" +

                    "if (/^\\d+$/.test(id))" +
                        "return id;" +

                    "var patterns = [" +
                        "/\\/groups\\/(\\d+)/i," +
                        "/\\/pages\\/[^\\/]+\\/(\\d+)/i" +
                    "];" +

                    "for (var i = 0; i < patterns.length; i++) {" +
                        "var match = u.pathname.match(patterns[i]);" +

                        "if (match && match[1])" +
                            "return match[1];" +
                    "}" +

                "}" +
                "catch(e) {}" +

                "return '';" +
            "}" +

            "function allowed(url) {" +
                "if (!url) return false;" +

                "try {" +
                    "var u = new URL(url);" +
                    "var host = u.hostname.toLowerCase();" +
                    "var path = u.pathname.toLowerCase();" +

                    "if (" +
                        "host !== 'facebook.com' &&" +
                        "host !== 'www.facebook.com' &&" +
                        "host !== 'm.facebook.com'" +
                    ") return false;" +

                    "if (mode === 'groups') {" +
                        "return path.indexOf('/groups/') >= 0;" +
                    "}" +

                    "if (mode === 'pages') {" +
                        "return " +
                            "path.indexOf('/pages/') >= 0 ||" +
                            "path === '/profile.php';" +
                    "}" +

                    "return " +
                        "path.indexOf('/groups/') >= 0 ||" +
                        "path.indexOf('/pages/') >= 0 ||" +
                        "path === '/profile.php';" +

                "}" +
                "catch(e) {" +
                    "return false;" +
                "}" +
            "}" +

            "var output = [];" +
            "var seen = {};" +

            "var links =" +
                "document.querySelectorAll('a[href]');" +

            "for (var i = 0; i < links.length; i++) {" +

                "if (output.length >= max)" +
                    "break;" +

                "var a = links[i];" +
                "var url = absolute(" +
                    "a.getAttribute('href')" +
                ");" +

                "if (!allowed(url))" +
                    "continue;" +

                "var normalized =" +
                    "url.split('#')[0];" +

                "if (seen[normalized])" +
                    "continue;" +

                "var name =" +
                    "clean(a.getAttribute('aria-label')) ||" +
                    "clean(a.getAttribute('title')) ||" +
                    "clean(a.textContent);" +

                "if (!name)" +
                    "continue;" +

                "var lower = name.toLowerCase();" +

                "if (" +
                    "lower === 'facebook' ||" +
                    "lower === 'log in' ||" +
                    "lower === 'login' ||" +
                    "lower === 'sign up' ||" +
                    "lower === 'see more'" +
                ") continue;" +

                "output.push({" +
                    "name: name.substring(0, 300)," +
                    "id: getId(normalized)," +
                    "url: normalized" +
                "});" +

                "seen[normalized] = true;" +
            "}" +

            "return JSON.stringify(output);" +

            "})();";
        }

        /// <summary>
        /// Checks are plain substring tests in a fixed order: '/groups/' wins over '/pages/', so a
        /// URL holding both becomes Group; a profile.php link is a Page for requested Page or All,
        /// and with requested Group returns Unknown and is dropped by the caller.
        /// </summary>
        private static FacebookSearchType DetectType(
            string url,
            FacebookSearchType requestedType)
        {
            if (string.IsNullOrWhiteSpace(url))
                return FacebookSearchType.Unknown;

            // Lower-casing makes the checks case-insensitive, so '/Groups/' still counts as a
            // group.
            string lower = url.ToLowerInvariant();

            if (lower.Contains("/groups/"))
                return FacebookSearchType.Group;

            if (lower.Contains("/pages/"))
                return FacebookSearchType.Page;

            // Facebook غالباً لا يعيد /pages/ في روابط البحث الحديثة.
            // لذلك إذا كان المطلوب صفحات والرابط عام، نقبله كصفحة.

            if (lower.Contains("/profile.php"))
            {
                if (requestedType == FacebookSearchType.Page ||
                    requestedType == FacebookSearchType.All)
                {
                    return FacebookSearchType.Page;
                }

                return FacebookSearchType.Unknown;
            }

            return FacebookSearchType.Unknown;
        }

        /// <summary>
        /// Collapses null, empty and whitespace-only values to an empty string so result fields are
        /// never null; inner spacing is left as the script produced it.
        /// </summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return value.Trim();
        }

        /// <summary>
        /// Mirrors the objects the script pushes; the empty-string defaults keep properties
        /// non-null when a key is missing from the JSON.
        /// </summary>
        private sealed class BrowserSearchItem
        {
            public string Name { get; set; } = "";
            public string Id { get; set; } = "";
            public string Url { get; set; } = "";
        }
    }
}
