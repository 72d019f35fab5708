/*
 * Reads the group page currently open in the session's embedded browser by running a JavaScript
 * snippet there, then keeps the results in a JSON file. AnalyzeCurrentPageAsync checks that the
 * session is ready, runs the script from BuildAnalysisScript, turns its reply into a result with
 * ParseScriptResult, and adds the URL, title, time and account data from the session. SaveAsync,
 * LoadAllAsync, GetLatestAsync and DeleteAsync all share one file, which holds a list ordered
 * newest first. Entries are matched by the key from BuildKey or by the URL from NormalizeUrl, so a
 * page loaded again with a different query string counts as the same group.
 */
using FenbeRo.Platforms.Facebook.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookGroupAnalysisService
    {
        private readonly FacebookSessionService _session;

        /// <summary>
        /// Per-user folder under LocalApplicationData; the constructor creates it so later writes
        /// can assume it exists.
        /// </summary>
        private readonly string _directory;

        /// <summary>
        /// Single JSON array holding every saved result, newest at index 0, at most 500 entries.
        /// </summary>
        private readonly string _analysisFile;

        /// <summary>
        /// Case-insensitive names let the script's PascalCase keys bind to the model no matter how
        /// the model's properties are cased; the same options are used for reading and writing the
        /// file.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public FacebookGroupAnalysisService(
            FacebookSessionService session)
        {

            _session =
                session
                ?? throw new ArgumentNullException(
                    nameof(session));

            _directory =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "FenbeRo",
                    "FacebookData",
                    "GroupAnalysis");

            // CreateDirectory does nothing when the folder already exists, so building the service
            // a second time is harmless.
            Directory.CreateDirectory(
                _directory);

            _analysisFile =
                Path.Combine(
                    _directory,
                    "GroupAnalysis.json");

        }

        /// <summary>
        /// The session must be ready and have a current URL, or this throws
        /// InvalidOperationException before any script runs. The result comes from the live page
        /// only and is not saved here; callers pass it to SaveAsync.
        /// </summary>
        public async Task<FacebookGroupAnalysisResult> AnalyzeCurrentPageAsync()
        {

            EnsureSession();

            var currentUrl =
                _session.GetCurrentUrl();

            var currentTitle =
                _session.GetCurrentTitle();

            if (string.IsNullOrWhiteSpace(
                    currentUrl))
            {

                throw new InvalidOperationException(
                    "لا يوجد رابط حالي لتحليله.");

            }

            var script =
                BuildAnalysisScript();

            var raw =
                await _session.ExecuteScriptAsync(
                    script);

            var result =
                ParseScriptResult(raw);

            if (result == null)
            {

                throw new InvalidOperationException(
                    "تعذر قراءة بيانات الجروب من الصفحة الحالية.");

            }

            // The session's URL replaces the location.href the script reported, so the saved URL
            // is the one GetLatestAsync will later be asked about.
            result.Url =
                currentUrl;

            // The script sends document.title; the session title is used only when that came back
            // blank.
            if (string.IsNullOrWhiteSpace(
                    result.PageTitle))
            {

                result.PageTitle =
                    currentTitle;

            }

            result.AnalyzedAt =
                DateTime.Now;

            var account =
                _session.CurrentAccount;

            if (account != null)
            {

                result.SourceAccountId =
                    account.Id;

                result.SourceAccountName =
                    account.Name;

            }

            // Recomputed from the list that was actually parsed, so the count matches the posts
            // even if the script's own count field was missing or off. The script caps the list at
            // 50.
            result.VisiblePostsCount =
                result.VisiblePosts.Count;

            // Every result from this method is marked partial, because it only sees the elements
            // rendered at the time of the call.
            result.IsPartialAnalysis =
                true;

            result.AnalysisNote =
                "البيانات مستخرجة من العناصر الظاهرة حاليًا في صفحة Facebook.";

            return result;

        }

        /// <summary>
        /// Loads the list, drops every entry whose BuildKey matches the new one (ignoring case),
        /// puts the new result at the front, then keeps only the first 500. Example: 500 stored
        /// entries and a new group give 501, and the oldest one at the end is cut. The same group
        /// saved again gives 500 with the old copy gone and the new one first.
        /// </summary>
        public async Task SaveAsync(
            FacebookGroupAnalysisResult result)
        {

            if (result == null)
                throw new ArgumentNullException(
                    nameof(result));

            var all =
                await LoadAllAsync(forSave: true);

            var key =
                BuildKey(result);

            all.RemoveAll(
                x =>
                    string.Equals(
                        BuildKey(x),
                        key,
                        StringComparison.OrdinalIgnoreCase));

            all.Insert(
                0,
                result);

            if (all.Count > 500)
            {

                all =
                    all.GetRange(
                        0,
                        500);

            }

            var json =
                JsonSerializer.Serialize(
                    all,
                    _jsonOptions);

            // The text goes to a temporary file first and is then moved over the real file with
            // overwrite enabled. A write that fails part way therefore leaves the previous file as
            // it was.
            var tempFile =
                _analysisFile + ".tmp";

            await File.WriteAllTextAsync(
                tempFile,
                json);

            File.Move(
                tempFile,
                _analysisFile,
                true);

        }

        /// <summary>
        /// A missing file, a blank file, JSON that parses to null, or any exception while reading
        /// or parsing all give an empty list. Callers never get null, and only a caller that saves
        /// (forSave) sees an exception from here, so it cannot overwrite the stored list.
        /// </summary>
        public async Task<List<FacebookGroupAnalysisResult>> LoadAllAsync(bool forSave = false)
        {

            try
            {

                if (!File.Exists(
                        _analysisFile))
                {

                    return new();

                }

                var json =
                    await File.ReadAllTextAsync(
                        _analysisFile);

                if (string.IsNullOrWhiteSpace(
                        json))
                {

                    return new();

                }

                return
                    JsonSerializer.Deserialize<
                        List<FacebookGroupAnalysisResult>>(
                            json,
                            _jsonOptions)

                    ??
                    new();

            }
            catch when (!forSave)
            {

                return new();

            }

        }

        /// <summary>
        /// SaveAsync keeps the list newest first, so the first entry whose normalized URL matches
        /// is the latest analysis of that page. Matching ignores case, query string, fragment and a
        /// trailing slash. A blank URL returns null without reading the file.
        /// </summary>
        public async Task<FacebookGroupAnalysisResult?> GetLatestAsync(
            string url)
        {

            if (string.IsNullOrWhiteSpace(
                    url))
            {

                return null;

            }

            var all =
                await LoadAllAsync();

            var normalized =
                NormalizeUrl(url);

            foreach (var item in all)
            {

                if (
                    string.Equals(
                        NormalizeUrl(
                            item.Url),
                        normalized,
                        StringComparison.OrdinalIgnoreCase))
                {

                    return
                        item;

                }

            }

            return null;

        }

        /// <summary>
        /// Removes every entry whose Id equals the given one; this comparison is ordinal and
        /// case-sensitive. The file is rewritten even when nothing matched. A blank id returns
        /// before the file is touched.
        /// </summary>
        public async Task DeleteAsync(
            string id)
        {

            if (string.IsNullOrWhiteSpace(
                    id))
            {

                return;

            }

            var all =
                await LoadAllAsync(forSave: true);

            all.RemoveAll(
                x =>
                    x.Id == id);

            var json =
                JsonSerializer.Serialize(
                    all,
                    _jsonOptions);

            await File.WriteAllTextAsync(
                _analysisFile,
                json);

        }

        private static string BuildAnalysisScript()
        {

            // The snippet is an immediately invoked function that returns one JSON string. Doubled
            // quotes are how a C# verbatim string escapes a quote. firstText returns the first
            // selector's non-empty text, and collectText gathers the distinct texts of all
            // matches. parseMemberCount removes commas and dots before parsing, so "1,234 members"
            // gives 1234. Privacy and publishing status are read from the whole body text.
            // Restricted phrases are checked before permissive ones, so a page showing both is
            // reported as restricted, and a page showing neither gives a null allowed value.
            // FacebookId is always empty, so BuildKey keys these results by URL.
            return
            #region JS
            @"(() => {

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


    function parseMemberCount(text) {

        if (!text)
            return null;


        const patterns = [

            /([\d,.]+)\s*(?:members|member)/i,

            /([\d,.]+)\s*(?:أعضاء|عضو)/i,

            /([\d,.]+)\s*(?:people|person)/i

        ];


        for (const pattern of patterns) {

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


    function getPrivacy(text) {

        const value =
            clean(text)
                .toLowerCase();


        if (
            value.includes(""public group"") ||
            value.includes(""مجموعة عامة"") ||
            value.includes(""جروب عام"")
        ) {
            return ""عام"";
        }


        if (
            value.includes(""private group"") ||
            value.includes(""مجموعة خاصة"") ||
            value.includes(""جروب خاص"")
        ) {
            return ""خاص"";
        }


        return ""غير معروف"";
    }


    function getPublishingStatus(text) {

        const value =
            clean(text)
                .toLowerCase();


        const blocked = [

            ""only admins can post"",

            ""admins can post"",

            ""المشرفون فقط"",

            ""المديرون فقط"",

            ""المشرفين فقط"",

            ""الأدمن فقط""

        ];


        for (const item of blocked) {

            if (value.includes(item)) {

                return {
                    text: ""النشر مقيد"",
                    allowed: false
                };
            }
        }


        const allowed = [

            ""write something"",

            ""what's on your mind"",

            ""create a post"",

            ""اكتب شيئًا"",

            ""بم تفكر"",

            ""إنشاء منشور"",

            ""اكتب منشور""

        ];


        for (const item of allowed) {

            if (value.includes(item)) {

                return {
                    text: ""يوجد مؤشر على إمكانية النشر"",
                    allowed: true
                };
            }
        }


        return {
            text: ""غير معروف"",
            allowed: null
        };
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


    const groupName =
        firstText([
            'h1',
            '[role=""heading""][aria-level=""1""]'
        ]);


    const membersText =
        firstText([
            'a[href*=""members""]',
            'a[href*=""/members/""]'
        ]);


    const privacy =
        getPrivacy(
            bodyText
        );


    const publishing =
        getPublishingStatus(
            bodyText
        );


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
                PublishedAt: null
            })
        );


    return JSON.stringify({

        GroupName:
            groupName,

        FacebookId:
            """",

        Url:
            location.href,

        Description:
            """",

        GroupType:
            privacy === ""عام""
                ? ""عام""
                : privacy === ""خاص""
                    ? ""خاص""
                    : ""غير معروف"",

        Privacy:
            privacy,

        MembersText:
            membersText,

        MembersCount:
            parseMemberCount(
                membersText ||
                bodyText
            ),

        PublishingStatus:
            publishing.text,

        PublishingAllowed:
            publishing.allowed,

        VisiblePostsCount:
            posts.length,

        VisiblePosts:
            posts,

        PageTitle:
            pageTitle

    });

})();";
            #endregion

        }

        /// <summary>
        /// Tries two shapes. In the first, raw is a JSON string literal that wraps the object's
        /// JSON, which is what a script returning JSON.stringify produces once its return value is
        /// itself JSON-encoded; it is unwrapped to text and then parsed as the result. If raw is
        /// not a string literal, Deserialize&lt;string&gt; throws, the empty catch swallows it, and
        /// the second attempt parses raw directly as the object.
        /// </summary>
        private FacebookGroupAnalysisResult? ParseScriptResult(
            string raw)
        {

            if (string.IsNullOrWhiteSpace(
                    raw))
            {

                return null;

            }

            try
            {

                var unwrapped =
                    JsonSerializer.Deserialize<string>(
                        raw);

                if (!string.IsNullOrWhiteSpace(
                        unwrapped))
                {

                    var fromText =
                        JsonSerializer.Deserialize<
                            FacebookGroupAnalysisResult>(
                                unwrapped,
                                _jsonOptions);

                    if (fromText != null)
                    {

                        return fromText;

                    }

                }

            }
            catch
            {
            }

            // Also reached when the unwrapped text was blank or parsed to null. Any failure here
            // means null, which AnalyzeCurrentPageAsync turns into an InvalidOperationException.
            try
            {

                return
                    JsonSerializer.Deserialize<
                        FacebookGroupAnalysisResult>(
                            raw,
                            _jsonOptions);

            }
            catch
            {

                return null;

            }

        }

        /// <summary>
        /// Guard called first by AnalyzeCurrentPageAsync, so no URL or script call is made on a
        /// session that is not ready.
        /// </summary>
        private void EnsureSession()
        {

            if (!_session.IsReady)
            {

                throw new InvalidOperationException(
                    "جلسة Facebook غير جاهزة.");

            }

        }

        /// <summary>
        /// The "id:" and "url:" prefixes keep an id from ever equalling a URL key. A result with
        /// neither an id nor a URL gets the key "url:", so two such results replace each other in
        /// SaveAsync.
        /// </summary>
        private static string BuildKey(
            FacebookGroupAnalysisResult result)
        {

            if (!string.IsNullOrWhiteSpace(
                    result.FacebookId))
            {

                return
                    "id:" +
                    result.FacebookId.Trim();

            }

            return
                "url:" +
                NormalizeUrl(
                    result.Url);

        }

        /// <summary>
        /// GetLeftPart(UriPartial.Path) keeps scheme, host and path and drops query and fragment;
        /// then trailing slashes are trimmed. So a group URL ending in "/?ref=x" and the same URL
        /// without it both normalize to the same string. Relative or malformed input makes the Uri
        /// constructor throw, and then only trailing slashes are trimmed.
        /// </summary>
        private static string NormalizeUrl(
            string? url)
        {

            if (string.IsNullOrWhiteSpace(
                    url))
            {

                return "";

            }

            try
            {

                var uri =
                    new Uri(
                        url,
                        UriKind.Absolute);

                return
                    uri.GetLeftPart(
                        UriPartial.Path)
                        .TrimEnd(
                            '/');

            }
            catch
            {

                return
                    url.TrimEnd(
                        '/');

            }

        }

    }
}
