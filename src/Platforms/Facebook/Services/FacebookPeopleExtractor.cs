/*
 * Gathers profile entries from the page shown by the shared browser session. ExtractFromUrlAsync
 * navigates, then loops: it runs the script from BuildCollectScript, decodes the result through
 * ParseItems into BrowserPerson rows, keeps only profile URLs not seen before, and scrolls so the
 * page loads more. The loop ends when max people are held, after 30 rounds, or after three rounds
 * in a row that add nobody. All browser work goes through the injected session, which must report
 * IsReady first.
 */
using FenbeRo.Platforms.Facebook.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookPeopleExtractor
    {
        private readonly FacebookSessionService _session;

        private readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

        public FacebookPeopleExtractor(FacebookSessionService session)
        {
            _session = session
                ?? throw new ArgumentNullException(nameof(session));
        }

        public async Task<List<FacebookPerson>> ExtractFromUrlAsync(
            string url,
            PersonSourceType type,
            int max,
            Action<string> onStatus)
        {
            var results = new List<FacebookPerson>();
            // Keyed by normalised profile URL, so a person linked several times, or returned again
            // in a later round, is added once.
            var seen = new HashSet<string>();

            // An unready session or a blank URL returns the empty list without reporting any
            // status.
            if (!_session.IsReady || string.IsNullOrWhiteSpace(url))
                return results;

            onStatus("جاري فتح الصفحة...");
            await _session.NavigateAsync(url);
            await Task.Delay(3000);

            int emptyRounds = 0;
            const int maxRounds = 30;

            for (int round = 0; round < maxRounds && results.Count < max; round++)
            {
                onStatus($"جاري الاستخراج... ({results.Count} شخص)");

                // Each run rescans the whole page and returns at most max qualifying links in
                // document order, so people kept in earlier rounds come back and are skipped
                // through seen.
                string raw = await _session.ExecuteScriptAsync(
                    BuildCollectScript(max));

                var items = ParseItems(raw);
                int added = 0;

                foreach (var item in items)
                {
                    if (seen.Contains(item.Url)) continue;
                    seen.Add(item.Url);
                    added++;

                    results.Add(new FacebookPerson
                    {
                        FacebookId = item.Id,
                        Name = item.Name,
                        ProfileUrl = item.Url,
                        SourceType = type,
                        SourceUrl = url,
                        SourceAccountId = _session.CurrentAccount?.Id ?? "",
                        SourceAccountName = _session.CurrentAccount?.Name ?? ""
                    });

                    if (results.Count >= max)
                        break;
                }

                // Stall counter: with additions of 5, 0, 0, 0 over four rounds, emptyRounds
                // reaches 3 on the fourth and the loop stops before scrolling again; any round
                // that adds someone resets it to zero.
                if (added == 0)
                    emptyRounds++;
                else
                    emptyRounds = 0;

                if (emptyRounds >= 3)
                    break;

                // Scrolling to the bottom and then waiting 2 s gives the page time to append
                // content for the next scan.
                await _session.ExecuteScriptAsync(
                    "window.scrollTo(0, document.body.scrollHeight);");
                await Task.Delay(2000);
            }

            onStatus($"تم استخراج {results.Count} شخص.");

            return results;
        }

        /// <summary>
        /// Returns an empty list instead of throwing on blank output or any JSON failure, so a bad
        /// round counts as adding nobody.
        /// </summary>
        private List<BrowserPerson> ParseItems(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                    return new List<BrowserPerson>();

                // The raw result is treated as a JSON string literal that wraps the array text, so
                // it is decoded to a string first and only then parsed as the list.
                var jsonString =
                    JsonSerializer.Deserialize<string>(raw, _jsonOptions);

                if (string.IsNullOrWhiteSpace(jsonString))
                    return new List<BrowserPerson>();

                return JsonSerializer.Deserialize<List<BrowserPerson>>(
                    jsonString,
                    _jsonOptions)
                    ?? new List<BrowserPerson>();
            }
            catch
            {
                return new List<BrowserPerson>();
            }
        }

        /// <summary>
        /// Builds a self-contained script returning a JSON array of {Id, Name, Url}. Relative hrefs
        /// get the site origin; only profile.php paths or single-segment paths survive, after
        /// skipping groups, pages, posts, events, search, login and other php paths. Names must be
        /// 2 to 80 characters and not site or login labels. For /profile.php?id=12345&amp;ref=x,
        /// Url becomes origin plus /profile.php?id=12345 and Id is 12345; a single-segment path
        /// yields an Id only if it holds 8 or more digits.
        /// </summary>
        private static string BuildCollectScript(int max)
        {
            return @"(function() {
    var max = __MAX__;
    var out = [];
    var seen = {};
    var links = document.querySelectorAll('a[href]');

    for (var i = 0; i < links.length; i++) {
        if (out.length >= max) break;

        var a = links[i];
        var href = a.getAttribute('href') || '';
        if (href.indexOf('http') !== 0) href = 'https://www.facebook.com' + href;

        try {
            var u = new URL(href);
            if (u.hostname.indexOf('facebook.com') === -1) continue;

            var p = u.pathname;
            if (p === '/') continue;
            if (p.indexOf('/groups/') !== -1) continue;
            if (p.indexOf('/pages/') !== -1) continue;
            if (p.indexOf('/posts/') !== -1) continue;
            if (p.indexOf('/permalink/') !== -1) continue;
            if (p.indexOf('/watch') !== -1) continue;
            if (p.indexOf('/events/') !== -1) continue;
            if (p.indexOf('/marketplace') !== -1) continue;
            if (p.indexOf('/search/') !== -1) continue;
            if (p.indexOf('/login') !== -1) continue;
            if (p.indexOf('.php') !== -1 && p.indexOf('/profile.php') !== 0) continue;

            var isProfileId = p.indexOf('/profile.php') === 0;
            var isProfilePath = /^\/[^\/]+$/.test(p);
            if (!isProfileId && !isProfilePath) continue;

            var name = (a.getAttribute('aria-label') || a.textContent || '')
                .replace(/\s+/g, ' ').trim();
            if (!name || name.length < 2 || name.length > 80) continue;

            var lower = name.toLowerCase();
            if (lower === 'facebook' || lower === 'home' ||
                lower.indexOf('log in') !== -1 || lower.indexOf('sign up') !== -1) continue;

            var url = u.origin + u.pathname +
                (isProfileId ? '?id=' + (u.searchParams.get('id') || '') : '');

            if (seen[url]) continue;
            seen[url] = true;

            var idm = (isProfileId && href.match(/[?&]id=(\d+)/)) || p.match(/\/(\d{8,})/);

            out.push({ Id: idm ? idm[1] : '', Name: name, Url: url });
        } catch (e) {}
    }

    return JSON.stringify(out);
})();"
.Replace("__MAX__", max.ToString());
        }

        /// <summary>
        /// Mirrors the objects the script emits; defaults keep fields non-null when a key is
        /// missing.
        /// </summary>
        private sealed class BrowserPerson
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Url { get; set; } = "";
        }
    }
}
