/*
 * Reads the page open in the browser session, builds an analysis record from what is visible, and
 * keeps a newest-first history of up to 500 records in one JSON file under local app data.
 * AnalyzeCurrentPageAsync runs an inline script that returns a JSON string, parses it, then
 * overwrites or fills in the URL, title, time, source account and post count from the session.
 * SaveAsync replaces any earlier record for the same page, keyed by page id or normalised URL, and
 * GetLatestAsync and DeleteAsync work on the list LoadAllAsync returns.
 */
using FenbeRo.Platforms.Facebook.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookPageAnalysisService
    {
        private readonly FacebookSessionService _session;

        private readonly string _directory;
        /// <summary>
        /// Path of the single history file; the constructor creates its folder but not the file,
        /// which the first SaveAsync creates.
        /// </summary>
        private readonly string _analysisFile;

        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public FacebookPageAnalysisService(
            FacebookSessionService session)
        {
            _session = session
                ?? throw new ArgumentNullException(nameof(session));

            _directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "FenbeRo",
                "FacebookData",
                "PageAnalysis");

            Directory.CreateDirectory(_directory);

            _analysisFile = Path.Combine(_directory, "PageAnalysis.json");
        }

        public async Task<FacebookPageAnalysisResult>
            AnalyzeCurrentPageAsync()
        {
            // Throws InvalidOperationException before anything is read if the session isn't ready;
            // a blank current URL throws the same way.
            EnsureSession();

            var currentUrl = _session.GetCurrentUrl();
            var currentTitle = _session.GetCurrentTitle();

            if (string.IsNullOrWhiteSpace(currentUrl))
            {
                throw new InvalidOperationException(
                    "لا يوجد رابط حالي لتحليله.");
            }

            var raw = await _session.ExecuteScriptAsync(
                BuildAnalysisScript());

            var result = ParseScriptResult(raw);

            // Empty or unparseable script output is turned into an exception rather than an empty
            // record.
            if (result == null)
            {
                throw new InvalidOperationException(
                    "تعذر قراءة بيانات الصفحة.");
            }

            // The session's URL replaces the location.href the script reported, and the session
            // title is used only when the script found no title.
            result.Url = currentUrl;

            if (string.IsNullOrWhiteSpace(result.PageTitle))
            {
                result.PageTitle = currentTitle;
            }

            result.AnalyzedAt = DateTime.Now;

            var account = _session.CurrentAccount;

            if (account != null)
            {
                result.SourceAccountId = account.Id;
                result.SourceAccountName = account.Name;
            }

            // Recomputed from the parsed list rather than taken from the script's own count; a
            // missing list gives 0.
            result.VisiblePostsCount =
                result.VisiblePosts?.Count ?? 0;

            // Always marked partial, since only elements visible on the page at that moment are
            // read.
            result.IsPartialAnalysis = true;

            result.AnalysisNote =
                "البيانات المعروضة تعتمد على العناصر الظاهرة حاليًا في صفحة Facebook وقد تختلف حسب الحساب وتصميم Facebook.";

            return result;
        }

        public async Task SaveAsync(
            FacebookPageAnalysisResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var all = await LoadAllAsync(forSave: true);

            var key = BuildKey(result);

            // Existing records with the same key, compared case-insensitively, are removed before
            // the new one goes to the front, so each page keeps only its latest analysis.
            all.RemoveAll(x =>
                string.Equals(
                    BuildKey(x),
                    key,
                    StringComparison.OrdinalIgnoreCase));

            all.Insert(0, result);

            // Keeps the 500 newest records; the oldest fall off the tail.
            if (all.Count > 500)
            {
                all = all.GetRange(0, 500);
            }

            var json = JsonSerializer.Serialize(all, _jsonOptions);

            // Written to a .tmp sibling and moved with overwrite, so the history file is replaced
            // by a complete copy in one step.
            var tempFile = _analysisFile + ".tmp";

            await File.WriteAllTextAsync(tempFile, json);

            File.Move(tempFile, _analysisFile, true);
        }

        public async Task<List<FacebookPageAnalysisResult>>
            LoadAllAsync(bool forSave = false)
        {
            try
            {
                if (!File.Exists(_analysisFile))
                {
                    return new List<FacebookPageAnalysisResult>();
                }

                var json = await File.ReadAllTextAsync(_analysisFile);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new List<FacebookPageAnalysisResult>();
                }

                return JsonSerializer.Deserialize<
                    List<FacebookPageAnalysisResult>>(
                    json,
                    _jsonOptions)
                    ?? new List<FacebookPageAnalysisResult>();
            }
            catch when (!forSave)
            {
                // A missing, blank or unreadable file gives an empty list, as does JSON null; a
                // caller that saves gets the read error instead, so it cannot overwrite the file.
                return new List<FacebookPageAnalysisResult>();
            }
        }

        public async Task<FacebookPageAnalysisResult?>
            GetLatestAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var all = await LoadAllAsync();

            // Matches on normalised URL only, not on BuildKey, and returns the first hit; since
            // SaveAsync inserts at the front, that is the most recently saved record for that URL.
            var normalized = NormalizeUrl(url);

            foreach (var item in all)
            {
                if (string.Equals(
                        NormalizeUrl(item.Url),
                        normalized,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        public async Task DeleteAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return;
            }

            var all = await LoadAllAsync(forSave: true);

            // Removes every record with that exact, case-sensitive Id and writes the file in
            // place; an unknown id rewrites the list unchanged.
            all.RemoveAll(x => x.Id == id);

            var json = JsonSerializer.Serialize(all, _jsonOptions);

            await File.WriteAllTextAsync(
                _analysisFile,
                json);
        }

        private static string BuildAnalysisScript()
        {
            // The script collapses whitespace in every text, takes the first non-empty match from
            // each selector list, collects distinct article or message texts capped at 50 as
            // posts, and returns everything through JSON.stringify, so a JSON string comes back
            // rather than an object. parseCount tries its four patterns in order and drops commas
            // and dots before parseInt: "12,345 followers" gives 12345, and "1.234" reads as 1234.
            // FollowersCount tries only the two followers patterns, and falls back to the whole
            // body text when no followers link text is found; LikesCount has no fallback.
            // FacebookId, ContactText and post authors, links and dates are always empty.
            return @"(() => {

    function clean(value) {

        if (!value)
            return """";

        return String(value)
            .replace(/\s+/g, "" "")
            .trim();
    }


    function firstText(selectors) {

        for (const selector of selectors) {

            try {

                const element =
                    document.querySelector(selector);

                if (!element)
                    continue;

                const text =
                    clean(
                        element.innerText ||
                        element.textContent
                    );

                if (text)
                    return text;

            }
            catch (_) {
            }
        }

        return """";
    }


    function collectText(selectors) {

        const result = [];

        for (const selector of selectors) {

            try {

                const nodes =
                    document.querySelectorAll(
                        selector
                    );

                for (const node of nodes) {

                    const text =
                        clean(
                            node.innerText ||
                            node.textContent
                        );

                    if (!text)
                        continue;

                    if (!result.includes(text))
                        result.push(text);
                }

            }
            catch (_) {
            }
        }

        return result;
    }


    function parseCount(text, followersOnly) {

        if (!text)
            return null;


        const patterns = [

            /([\d,.]+)\s*(?:followers|follower)/i,

            /([\d,.]+)\s*(?:likes|like)/i,

            /([\d,.]+)\s*(?:متابع|متابعين)/i,

            /([\d,.]+)\s*(?:إعجاب|إعجابات)/i

        ];


        for (const pattern of followersOnly ? [patterns[0], patterns[2]] : patterns) {

            const match =
                text.match(pattern);

            if (!match)
                continue;


            const normalized =
                match[1]
                    .replace(/,/g, """")
                    .replace(/\./g, """");


            const value =
                parseInt(
                    normalized,
                    10
                );


            if (!isNaN(value))
                return value;
        }


        return null;
    }


    const bodyText =
        clean(
            document.body
                ? document.body.innerText
                : """"
        );


    const pageTitle =
        clean(
            document.title
        );


    const pageName =
        firstText([
            'h1',
            '[role=""heading""][aria-level=""1""]'
        ]);


    const category =
        firstText([
            '[data-pagelet*=""ProfileTilesFeed_""]',
            '[data-pagelet*=""PageAbout""]'
        ]);


    const followersText =
        firstText([
            'a[href*=""followers""]',
            'a[href*=""followers/""]'
        ]);


    const likesText =
        firstText([
            'a[href*=""likes""]',
            'a[href*=""likes/""]'
        ]);


    const description =
        firstText([
            '[data-pagelet*=""About""]',
            '[data-pagelet*=""PageAbout""]'
        ]);


    const posts =
        collectText([
            '[role=""article""]',
            'div[data-ad-preview=""message""]',
            'div[data-ad-comet-preview=""message""]'
        ])
        .slice(0, 50)
        .map(
            text => ({
                Text: text,
                Author: """",
                Url: """",
                EngagementText: """",
                PublishedAt: null
            })
        );


    return JSON.stringify({

        PageName:
            pageName,

        FacebookId:
            """",

        Url:
            location.href,

        Description:
            description,

        Category:
            category,

        FollowersText:
            followersText,

        FollowersCount:
            parseCount(
                followersText ||
                bodyText,
                true
            ),

        LikesText:
            likesText,

        LikesCount:
            parseCount(
                likesText
            ),

        ContactText:
            """",

        PageTitle:
            pageTitle,

        VisiblePostsCount:
            posts.length,

        VisiblePosts:
            posts

    });

})();";
        }

        /// <summary>
        /// Decodes in two passes: first as a JSON string literal whose content is serialised JSON,
        /// which is what JSON.stringify output looks like, then parses that inner text; if that
        /// fails or yields nothing, the raw text is parsed directly as the object, and a failure
        /// there returns null.
        /// </summary>
        private FacebookPageAnalysisResult? ParseScriptResult(
            string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                var decoded =
                    JsonSerializer.Deserialize<string>(raw);

                if (!string.IsNullOrWhiteSpace(decoded))
                {
                    var parsed =
                        JsonSerializer.Deserialize<
                            FacebookPageAnalysisResult>(
                            decoded,
                            _jsonOptions);

                    if (parsed != null)
                    {
                        return parsed;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Fallback for output that is already the object itself rather than a quoted
                // string.
                return JsonSerializer.Deserialize<
                    FacebookPageAnalysisResult>(
                    raw,
                    _jsonOptions);
            }
            catch
            {
                return null;
            }
        }

        private void EnsureSession()
        {
            if (!_session.IsReady)
            {
                throw new InvalidOperationException(
                    "جلسة Facebook غير جاهزة.");
            }
        }

        private static string BuildKey(
            FacebookPageAnalysisResult result)
        {
            // The id: and url: prefixes keep a page id from ever equalling a URL key; a record
            // with a non-blank FacebookId is keyed only by its trimmed id, so one saved with an id
            // and one without don't replace each other.
            if (!string.IsNullOrWhiteSpace(result.FacebookId))
            {
                return "id:" +
                    result.FacebookId.Trim();
            }

            return "url:" +
                NormalizeUrl(result.Url);
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "";
            }

            try
            {
                var uri = new Uri(
                    url,
                    UriKind.Absolute);

                // Pages addressed by number keep their id parameter, so each has its own key.
                var id = System.Web.HttpUtility.ParseQueryString(uri.Query)["id"];

                return uri
                    .GetLeftPart(
                        UriPartial.Path)
                    .TrimEnd('/') +
                    (string.IsNullOrWhiteSpace(id) ? "" : "?id=" + id);
            }
            catch
            {
                // Text that isn't an absolute URI only loses trailing slashes, so any query it has
                // is kept.
                return url.TrimEnd('/');
            }
        }
    }
}
