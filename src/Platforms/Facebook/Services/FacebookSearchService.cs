/*
 * Drives a keyword search through the shared signed-in session. SearchAsync opens the search URL
 * for the requested type, waits for the main region and a fixed pause, then hands off to
 * CollectWithScrollingAsync, which ExtractCurrentPageAsync also calls directly on an already open
 * page. The collector repeatedly runs an injected script through ExtractOnceAsync, merges the
 * results into a map keyed by URL and scrolls to the bottom for more. It stops at a result cap, a
 * round limit or four rounds that add nothing. ParseItems unwraps the doubly encoded JSON, and
 * each item is stamped with the keyword and the session's current account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services
{
    /// <summary>
    /// بحث مجموعات/صفحات من داخل المتصفح (WebView2).
    /// </summary>
    public sealed class FacebookSearchService
    {
        /// <summary>
        /// Supplies readiness, navigation, waiting, script execution and the current account; every
        /// browser action in this class goes through it.
        /// </summary>
        private readonly FacebookSessionService _sessionService;
        private readonly FacebookAccountStorageService _accountStorage;
        private readonly FacebookTargetStorageService _targetStorage;

        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public FacebookSearchService(
            FacebookSessionService sessionService,
            FacebookAccountStorageService accountStorage,
            FacebookTargetStorageService targetStorage)
        {
            _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
            _accountStorage = accountStorage ?? throw new ArgumentNullException(nameof(accountStorage));
            _targetStorage = targetStorage ?? throw new ArgumentNullException(nameof(targetStorage));
        }

        /// <summary>
        /// Returns an empty list without navigating when the keyword is blank or the session is not
        /// ready; onStatus may be null because every call uses ?.Invoke.
        /// </summary>
        public async Task<List<FacebookSearchResult>> SearchAsync(
            string keyword,
            FacebookSearchType type,
            int maxCount,
            bool fetchAll,
            Action<string> onStatus)
        {
            if (string.IsNullOrWhiteSpace(keyword) || !_sessionService.IsReady)
                return new List<FacebookSearchResult>();

            onStatus?.Invoke("جاري فتح صفحة البحث...");

            await _sessionService.NavigateAsync(GetSearchUrl(keyword, type));
            // Passes 15 as the wait limit for the results container; the fixed 2000 ms delay
            // afterwards gives lazily rendered results time to appear before the first extraction.
            await _sessionService.WaitForElementAsync("div[role='main']", 15);
            await Task.Delay(2000);

            return await CollectWithScrollingAsync(keyword, type, maxCount, fetchAll, onStatus);
        }

        /// <summary>
        /// Skips navigation and works on whatever page the session already shows, so the keyword
        /// here only labels the results.
        /// </summary>
        public async Task<List<FacebookSearchResult>> ExtractCurrentPageAsync(
            string keyword,
            FacebookSearchType type,
            int maxCount,
            bool fetchAll,
            Action<string> onStatus)
        {
            if (!_sessionService.IsReady)
                return new List<FacebookSearchResult>();

            return await CollectWithScrollingAsync(keyword, type, maxCount, fetchAll, onStatus);
        }

        private async Task<List<FacebookSearchResult>> CollectWithScrollingAsync(
            string keyword,
            FacebookSearchType type,
            int maxCount,
            bool fetchAll,
            Action<string> onStatus)
        {
            // Keyed by URL so a link found again after scrolling is kept once, and the first
            // occurrence wins.
            var map = new Dictionary<string, FacebookSearchResult>();

            // With maxCount 30 and no fetchAll, hardCap is 30 and maxRounds is max(10, 30/3 + 10)
            // = 20; with fetchAll the limits are 1000 results and 80 rounds whatever maxCount is.
            int hardCap = fetchAll ? 1000 : Math.Min(maxCount, 1000);
            int maxRounds = fetchAll ? 80 : Math.Max(10, maxCount / 3 + 10);
            int noNewRounds = 0;

            for (int round = 0; round < maxRounds; round++)
            {
                onStatus?.Invoke($"جاري الاستخراج والسكرول... ({map.Count} نتيجة)");

                var extracted = await ExtractOnceAsync(keyword, type);
                int before = map.Count;

                // The break inside only leaves this inner loop; the check after it then ends the
                // rounds as well.
                foreach (var item in extracted)
                {
                    if (!map.ContainsKey(item.Url))
                        map[item.Url] = item;

                    if (map.Count >= hardCap)
                        break;
                }

                if (map.Count >= hardCap)
                    break;

                // noNewRounds counts consecutive rounds that added nothing; any growth resets it
                // to zero.
                if (map.Count == before)
                    noNewRounds++;
                else
                    noNewRounds = 0;

                if (noNewRounds >= 4)
                    break;

                // Scrolls to the page bottom so that further results can load, then pauses 1800 ms
                // before the next round reads the page again.
                await _sessionService.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight);");
                await Task.Delay(1800);
            }

            var list = new List<FacebookSearchResult>(map.Values);
            // With maxCount 0 the inner loop still stores one item before the cap check, so this
            // trim brings the list back down to maxCount.
            if (!fetchAll && list.Count > maxCount)
                list = list.GetRange(0, maxCount);

            onStatus?.Invoke($"تم استخراج {list.Count} نتيجة.");
            return list;
        }

        private async Task<List<FacebookSearchResult>> ExtractOnceAsync(
            string keyword,
            FacebookSearchType type)
        {
            var results = new List<FacebookSearchResult>();

            // Any type other than Group or Page becomes 'all', letting the script keep both kinds
            // of link.
            string mode = type == FacebookSearchType.Group
                ? "groups"
                : type == FacebookSearchType.Page
                    ? "pages"
                    : "all";

            var raw = await _sessionService.ExecuteScriptAsync(BuildExtractionScript(mode));
            var items = ParseItems(raw);

            // Read once per round, so every item from one pass carries the account active at that
            // moment; a null account leaves the id and name empty.
            var account = _sessionService.CurrentAccount;

            foreach (var it in items)
            {
                results.Add(new FacebookSearchResult
                {
                    Keyword = keyword?.Trim() ?? "",
                    Type = it.Type == "Group"
                        ? FacebookSearchType.Group
                        : FacebookSearchType.Page,
                    Name = it.Name,
                    FacebookId = it.FacebookId,
                    Url = it.Url,
                    SourceAccountId = account?.Id ?? "",
                    SourceAccountName = account?.Name ?? "",
                    CreatedAt = DateTime.Now
                });
            }

            return results;
        }

        public async Task OpenUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !_sessionService.IsReady)
                return;

            await _sessionService.NavigateAsync(url);
        }

        /// <summary>
        /// The trimmed keyword is percent-encoded so spaces and symbols survive in the q parameter,
        /// e.g. 'car parts' becomes 'car%20parts'; types other than Page and Group use the top
        /// results path.
        /// </summary>
        private static string GetSearchUrl(string keyword, FacebookSearchType type)
        {
            string q = Uri.EscapeDataString(keyword.Trim());

            return type switch
            {
                FacebookSearchType.Page => $"https://www.facebook.com/search/pages/?q={q}",
                FacebookSearchType.Group => $"https://www.facebook.com/search/groups/?q={q}",
                _ => $"https://www.facebook.com/search/top/?q={q}"
            };
        }

        private static string BuildExtractionScript(string mode)
        {
            return @"(function() {
    var mode = '__MODE__';
    var out = [];
    var seen = {};

    function clean(v) {
        if (!v) return '';
        return String(v).replace(/\s+/g, ' ').trim();
    }

    var badGroups = ['feed','discover','member','members','search','categories','about','events'];
    var badPages = ['watch','video','videos','reel','reels','marketplace','gaming','friends','messages','notifications','bookmarks','saved','memories','events','groups','stories'];

    var links = document.querySelectorAll('a[href]');
    for (var i = 0; i < links.length; i++) {
        var a = links[i];
        var href = a.getAttribute('href') || '';
        if (href.indexOf('http') !== 0) href = 'https://www.facebook.com' + href;

        try {
            var u = new URL(href);
            if (u.hostname.indexOf('facebook.com') === -1) continue;

            var p = u.pathname;
            var type = '';

            if (p.indexOf('/groups/') !== -1) {
                var slug = p.split('/')[2] || '';
                if (badGroups.indexOf(slug) !== -1) continue;
                type = 'Group';
            }
            else if (p.indexOf('/pages/') === 0 || p.indexOf('page.php') !== -1) {
                type = 'Page';
            }
            else if (/^\/[^\/]+$/.test(p) && p.indexOf('.php') === -1 && badPages.indexOf(p.slice(1).toLowerCase()) === -1) {
                type = 'Page';
            }
            else continue;

            if (mode === 'groups' && type !== 'Group') continue;
            if (mode === 'pages' && type !== 'Page') continue;

            var name = clean(a.getAttribute('aria-label')) || clean(a.textContent);
            if (!name || name.length < 2 || name.length > 100) continue;

            var lower = name.toLowerCase();
            if (lower === 'facebook' || lower.indexOf('log in') !== -1 || lower.indexOf('sign up') !== -1) continue;

            var url = u.origin + p;
            if (seen[url]) continue;
            seen[url] = true;

            var idm = href.match(/groups\/(\d{5,})/) || href.match(/id=(\d{5,})/) || href.match(/\/(\d{8,})/);

            out.push({
                Name: name,
                Url: url,
                FacebookId: idm ? idm[1] : '',
                Type: type
            });
        } catch (e) {}
    }

    return JSON.stringify(out);
})();".Replace("__MODE__", mode);
        }

        /// <summary>
        /// The WebView2 result is a JSON string literal whose content is the array text, so it is
        /// decoded twice; blank input or any failure gives an empty list.
        /// </summary>
        private List<BrowserItem> ParseItems(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                    return new List<BrowserItem>();

                string json = JsonSerializer.Deserialize<string>(raw, _jsonOptions);
                if (string.IsNullOrWhiteSpace(json))
                    return new List<BrowserItem>();

                return JsonSerializer.Deserialize<List<BrowserItem>>(json, _jsonOptions) ?? new List<BrowserItem>();
            }
            catch
            {
                return new List<BrowserItem>();
            }
        }

        /// <summary>
        /// Property names match the PascalCase keys the script writes, and Type holds the script's
        /// 'Group' or 'Page' text.
        /// </summary>
        private sealed class BrowserItem
        {
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
            public string FacebookId { get; set; } = "";
            public string Type { get; set; } = "";
        }
    }
}
