/*
 * Finds community groups through the logged-in browser session and sorts them into categories by
 * matching fixed English and Arabic phrases in the visible page text. There are two paths. The
 * current-page path runs one script that lists every group link and classifies each from the text
 * around that link. The keyword path gets results from the search service, removes duplicates,
 * navigates to each group, waits until the page looks loaded, and runs a full-page script. It then
 * merges in the search metadata, filters by mode, saves each match, and finally navigates back.
 * Every step shares the single session's current page, so calls must not run at the same time.
 * Between steps, WaitAsync honours pause and cancellation.
 */
using FenbeRo.Core.Tasks;
using FenbeRo.Platforms.Facebook.Models;
using System.Text.Json;

namespace FenbeRo.Platforms.Facebook.Services
{
    /// <summary>
    /// Extracts Facebook groups from the currently logged-in Facebook WebView2 session.
    ///
    /// This service does not rely on group target IDs or opening the left-side More list.
    /// It searches Facebook for groups, extracts group rows returned by Facebook search,
    /// then opens each group to detect privacy, posting permission, join requirement,
    /// and admin approval requirement from visible Facebook UI text.
    /// </summary>
    public sealed class FacebookGroupExtractionService
    {
        /// <summary>
        /// The one browser session used for all script calls and navigation. The search service is
        /// handed this same instance, so search and per-group analysis move the same page.
        /// </summary>
        private readonly FacebookSessionService _session;
        /// <summary>
        /// Reads and writes the per-category JSON files that the Load methods and SaveGroupsAsync
        /// go through.
        /// </summary>
        private readonly FacebookGroupExtractionStorageService _storage;
        private readonly FacebookAccountStorageService _accountStorage;
        private readonly FacebookTargetStorageService _targetStorage;
        /// <summary>
        /// Supplies keyword search results; only ExtractByModeAsync uses it.
        /// </summary>
        private readonly FacebookSearchService _searchService;
        private readonly FacebookGroupAnalysisService _analysisService;

        /// <summary>
        /// Only the session comes from outside. A null session throws at once, and every other
        /// service is built here.
        /// </summary>
        public FacebookGroupExtractionService(FacebookSessionService session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _storage = new FacebookGroupExtractionStorageService();
            _accountStorage = new FacebookAccountStorageService();
            _targetStorage = new FacebookTargetStorageService();
            // This must come after the two storage services are assigned, because it receives them
            // together with the shared session.
            _searchService = new FacebookSearchService(_session, _accountStorage, _targetStorage);
            _analysisService = new FacebookGroupAnalysisService(_session);
        }

        /// <summary>
        /// Exposes the storage service's root folder, for example so callers can show where the
        /// category files live.
        /// </summary>
        public string StorageDirectory => _storage.RootDirectory;

        /// <summary>
        /// Extracts the currently opened Facebook group.
        /// Use this when the user is already on a group page.
        /// </summary>
        public async Task<FacebookGroupInfo?> ExtractCurrentGroupAsync(
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default)
        {
            // Runs before any pause wait or script, so an unready session fails fast with an
            // exception instead of returning null.
            if (!_session.IsReady)
            {
                throw new InvalidOperationException("جلسة Facebook غير جاهزة.");
            }

            await WaitAsync(pauseController, cancellationToken);

            // The URL is read before the readiness wait. If the page redirects during that wait,
            // the value passed on as the fallback URL is the pre-wait one.
            var url = _session.GetCurrentUrl();

            // A non-group page returns null rather than throwing. ExtractByModeAsync treats null
            // as "could not read this group".
            if (!IsGroupUrl(url))
            {
                return null;
            }

            // Polls for up to about 30 rounds. It never throws when the page fails to load, so
            // extraction still runs against whatever is shown.
            await WaitForGroupPageAsync(pauseController, cancellationToken);

            var script = BuildGroupExtractionScript();
            // WebView2 returns the script's value JSON-encoded. Because the script itself returns
            // a JSON string, the result is a JSON string literal that holds JSON, and
            // ParseGroupResult decodes it twice.
            var result = await _session.ExecuteScriptAsync(script);

            // The script call takes no token, so cancellation is checked again once it returns.
            cancellationToken.ThrowIfCancellationRequested();

            await WaitAsync(pauseController, cancellationToken);

            // The URL read earlier becomes the fallback when the script reports no canonical URL.
            return ParseGroupResult(result, url);
        }

        /// <summary>
        /// Extracts groups from the group links visible on the currently opened Facebook page.
        ///
        /// This method does NOT open the left-side More list.
        /// This method does NOT require group target IDs.
        /// </summary>
        public async Task<List<FacebookGroupInfo>> ExtractGroupsFromCurrentPageAsync(
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default)
        {
            // Same readiness rule as ExtractCurrentGroupAsync. This path never navigates, so it
            // reads only what the current page shows.
            if (!_session.IsReady)
            {
                throw new InvalidOperationException("جلسة Facebook غير جاهزة.");
            }

            var groups = new List<FacebookGroupInfo>();

            await WaitAsync(pauseController, cancellationToken);

            // One script call returns at most 500 group links, each unique by the path segment
            // after /groups/.
            var rawJson = await _session.ExecuteScriptAsync(BuildVisibleGroupsExtractionScript());

            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The first decode turns WebView2's string literal into the script's JSON text,
                // and the second parses that text as an array.
                var json = JsonSerializer.Deserialize<string>(rawJson) ?? string.Empty;

                using var document = JsonDocument.Parse(json);

                // Any non-array result gives an empty list.
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return groups;
                }

                foreach (var element in document.RootElement.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Pause and cancel are honoured between elements, so a long link list can be
                    // stopped partway.
                    await WaitAsync(pauseController, cancellationToken);

                    // Classification here uses only the text near each link, not the group page
                    // itself, so it sees fewer signals than the keyword path.
                    var group = ParseGroupElement(element);

                    // Entries without an id are skipped; ParseGroupElement already returns null
                    // for them.
                    if (group == null || string.IsNullOrWhiteSpace(group.Id))
                    {
                        continue;
                    }

                    groups.Add(group);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // تجاهل النتائج التالفة
            }

            // Groups read before any parse failure are still returned. Ids are compared
            // case-insensitively, and a later duplicate replaces an earlier one.
            return Deduplicate(groups);
        }

        /// <summary>
        /// Extracts the current page and filters by selected Facebook group mode.
        /// </summary>
        public async Task<List<FacebookGroupInfo>> ExtractCurrentPageByModeAsync(
            FacebookGroupExtractionMode mode,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            // Nothing is navigated here. Every group is classified from link context on the page
            // the user already has open.
            var allGroups = await ExtractGroupsFromCurrentPageAsync(
                pauseController,
                cancellationToken);

            // Groups whose fields were never set by a matched phrase fail every mode and are
            // dropped.
            var matched = allGroups
                .Where(x => MatchesMode(x, mode))
                .ToList();

            // Saves and reports status only when at least one group matched. An empty result
            // produces no status message at all.
            if (saveResults && matched.Count > 0)
            {
                await SaveGroupsAsync(matched);
                onStatus?.Invoke($"✅ تم حفظ {matched.Count} جروب.");
            }

            return matched;
        }

        /// <summary>
        /// Searches Facebook groups by keyword, then opens each search result
        /// and filters it by the requested extraction mode.
        /// </summary>
        public async Task<List<FacebookGroupInfo>> ExtractByModeAsync(
            string keyword,
            FacebookGroupExtractionMode mode,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            // Readiness and keyword checks come before any wait or search, so bad input throws
            // without touching the page.
            if (!_session.IsReady)
            {
                throw new InvalidOperationException("جلسة Facebook غير جاهزة.");
            }

            if (string.IsNullOrWhiteSpace(keyword))
            {
                throw new ArgumentException("كلمة البحث مطلوبة.", nameof(keyword));
            }

            // Keeps the limit between 1 and 1000. For example, 0 becomes 1 and 5000 becomes 1000.
            // The clamped value goes to the search service and to the Take below.
            maxResults = Math.Clamp(maxResults, 1, 1000);

            await WaitAsync(pauseController, cancellationToken);

            onStatus?.Invoke($"🔎 جاري البحث عن الجروبات: {keyword}");

            // The keyword is trimmed before searching. Status is forwarded through a lambda so a
            // null onStatus is harmless. No token is passed, so cancellation is only seen after
            // the search returns.
            var searchResults = await _searchService.SearchAsync(
                keyword.Trim(),
                FacebookSearchType.Group,
                maxResults,
                fetchAll,
                status => onStatus?.Invoke(status));

            cancellationToken.ThrowIfCancellationRequested();

            // With no results, nothing is navigated and the original page is left as is.
            if (searchResults == null || searchResults.Count == 0)
            {
                onStatus?.Invoke("⚠ لم يتم العثور على جروبات في نتائج البحث.");
                return new List<FacebookGroupInfo>();
            }

            // Drops null and URL-less results, then keeps the first result for each key
            // (FacebookId, else normalised URL, else name). Take runs after de-duplication, so
            // duplicates do not use up the limit: 120 raw results with 30 repeats and a limit of
            // 100 keep 90.
            searchResults = searchResults
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Url))
                .GroupBy(
                    x => NormalizeGroupKey(x),
                    StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Take(maxResults)
                .ToList();

            onStatus?.Invoke($"📦 تم العثور على {searchResults.Count} نتيجة، جاري تحليلها...");

            // Captured before any navigation so the finally block can return the browser to where
            // the user was.
            var originalUrl = _session.GetCurrentUrl();
            var matched = new List<FacebookGroupInfo>();
            // Keys already analysed in this run, compared case-insensitively like the grouping
            // above.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var index = 0;

            try
            {
                foreach (var result in searchResults)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WaitAsync(pauseController, cancellationToken);

                    // Counts position in the list, including skipped entries, so the "i/N" status
                    // always matches the list length.
                    index++;

                    // Uses the same key function as the grouping above, so a result is recognised
                    // even if its URL differs only in query or trailing slash.
                    var key = NormalizeGroupKey(result);

                    if (processed.Contains(key))
                    {
                        continue;
                    }

                    processed.Add(key);

                    // Navigation uses the trimmed URL, while the URL fallback below copies
                    // result.Url as given.
                    var url = result.Url.Trim();

                    onStatus?.Invoke(
                        $"🔍 تحليل الجروب {index}/{searchResults.Count}: {SafeName(result.Name)}");

                    try
                    {
                        // Waits here for the group page. ExtractCurrentGroupAsync waits again
                        // itself, so each group gets two readiness polls and at least two
                        // one-second settle delays.
                        await _session.NavigateAsync(url);
                        await WaitForGroupPageAsync(pauseController, cancellationToken);

                        var group = await ExtractCurrentGroupAsync(
                            pauseController,
                            cancellationToken);

                        // Null here means the page did not end on a group URL, for example after a
                        // redirect, or the script result could not be parsed.
                        if (group == null)
                        {
                            onStatus?.Invoke("⚠ تعذر قراءة بيانات الجروب.");
                            continue;
                        }

                        // Fields the page did not give are filled from the search result, so a
                        // group with no readable heading still keeps its search name.
                        if (string.IsNullOrWhiteSpace(group.Id))
                        {
                            group.Id = result.FacebookId;
                        }

                        if (string.IsNullOrWhiteSpace(group.Name))
                        {
                            group.Name = result.Name;
                        }

                        if (string.IsNullOrWhiteSpace(group.Url))
                        {
                            group.Url = result.Url;
                        }

                        // Records which keyword and source account found the group, alongside the
                        // page signals.
                        AddSearchMetadata(group, result);

                        // A group that is not matched is neither kept nor saved, but it still
                        // counts as processed.
                        if (!MatchesMode(group, mode))
                        {
                            onStatus?.Invoke(
                                $"↪ غير مطابق للتصنيف: {SafeName(group.Name)}");
                            continue;
                        }

                        matched.Add(group);

                        // Each match is saved at once, so matches found before a cancel or a crash
                        // are already stored. The save after the loop writes the whole set again.
                        if (saveResults)
                        {
                            await SaveGroupsAsync(new[] { group });
                        }

                        onStatus?.Invoke(
                            $"✅ مطابق: {SafeName(group.Name)}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the whole run (after the finally
                        // block navigates back) instead of being reported as one group's failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is reported for this group only, and the loop moves on
                        // to the next result.
                        onStatus?.Invoke(
                            $"⚠ فشل تحليل {SafeName(result.Name)}: {ex.Message}");
                    }
                }
            }
            finally
            {
                // Runs on normal completion, cancellation or error. A failed return navigation is
                // ignored so it cannot replace the exception already in flight.
                if (!string.IsNullOrWhiteSpace(originalUrl))
                {
                    try
                    {
                        await _session.NavigateAsync(originalUrl);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            // Search keys and page ids can differ, for example a numeric search id against a slug
            // taken from the canonical URL. Two results can therefore end up as the same group,
            // and only the last one is kept.
            matched = Deduplicate(matched);

            if (saveResults && matched.Count > 0)
            {
                // Writes the de-duplicated set. Groups already saved one by one are passed again.
                await SaveGroupsAsync(matched);
            }

            onStatus?.Invoke($"🎯 انتهى الاستخراج: {matched.Count} نتيجة مطابقة.");

            return matched;
        }

        /// <summary>
        /// Shortcut that runs ExtractByModeAsync with the OpenGroups mode, which matches groups
        /// whose privacy was detected as Open.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractOpenGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.OpenGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// Shortcut for ClosedGroups, which matches groups whose page text showed a private-group
        /// phrase.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractClosedGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.ClosedGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// Shortcut for OpenPostingGroups, which matches when posting was detected as open or the
        /// current user was marked able to post.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractOpenPostingGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.OpenPostingGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// Shortcut for ClosedPostingGroups, which matches when posting was detected as closed or
        /// the current user was marked unable to post.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractClosedPostingGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.ClosedPostingGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// Shortcut for JoinRequiredGroups, which matches when any join phrase was found on the
        /// group page.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractJoinRequiredGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.JoinRequiredGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// Shortcut for AdminApprovalGroups, which matches when any admin-approval phrase was found
        /// on the group page.
        /// </summary>
        public Task<List<FacebookGroupInfo>> ExtractAdminApprovalGroupsAsync(
            string keyword,
            int maxResults = 100,
            bool fetchAll = false,
            bool saveResults = true,
            PauseController? pauseController = null,
            CancellationToken cancellationToken = default,
            Action<string>? onStatus = null)
        {
            return ExtractByModeAsync(
                keyword,
                FacebookGroupExtractionMode.AdminApprovalGroups,
                maxResults,
                fetchAll,
                saveResults,
                pauseController,
                cancellationToken,
                onStatus);
        }

        /// <summary>
        /// A null sequence, null entries and groups without an Id are ignored. If nothing remains,
        /// storage is never called.
        /// </summary>
        public async Task SaveGroupsAsync(IEnumerable<FacebookGroupInfo> groups)
        {
            if (groups == null)
            {
                return;
            }

            var list = groups
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .ToList();

            if (list.Count == 0)
            {
                return;
            }

            // The whole filtered list goes to the storage service in one call, whatever mode
            // produced it.
            await _storage.SaveAllCategoriesAsync(list);
        }

        /// <summary>
        /// Each Load method reads one fixed file name in the storage folder. These names must match
        /// the files the storage service writes for each category.
        /// </summary>
        public Task<List<FacebookGroupInfo>> LoadOpenGroupsAsync()
            => _storage.LoadAsync("Open.json");

        public Task<List<FacebookGroupInfo>> LoadClosedGroupsAsync()
            => _storage.LoadAsync("Closed.json");

        public Task<List<FacebookGroupInfo>> LoadOpenPostingGroupsAsync()
            => _storage.LoadAsync("OpenPosting.json");

        public Task<List<FacebookGroupInfo>> LoadClosedPostingGroupsAsync()
            => _storage.LoadAsync("ClosedPosting.json");

        public Task<List<FacebookGroupInfo>> LoadJoinRequiredGroupsAsync()
            => _storage.LoadAsync("JoinRequired.json");

        public Task<List<FacebookGroupInfo>> LoadAdminApprovalGroupsAsync()
            => _storage.LoadAsync("AdminApproval.json");

        /// <summary>
        /// A null group or an unknown mode never matches. Each posting, join and approval mode
        /// accepts either the enum field or the matching nullable flag, and both are set together
        /// wherever this class classifies a group.
        /// </summary>
        private static bool MatchesMode(FacebookGroupInfo group, FacebookGroupExtractionMode mode)
        {
            if (group == null)
            {
                return false;
            }

            return mode switch
            {
                FacebookGroupExtractionMode.OpenGroups =>
                    group.Privacy == FacebookGroupPrivacy.Open,

                FacebookGroupExtractionMode.ClosedGroups =>
                    group.Privacy == FacebookGroupPrivacy.Closed,

                FacebookGroupExtractionMode.OpenPostingGroups =>
                    group.PostingPermission == FacebookGroupPostingPermission.Open
                    || group.CanCurrentUserPost == true,

                FacebookGroupExtractionMode.ClosedPostingGroups =>
                    group.PostingPermission == FacebookGroupPostingPermission.Closed
                    || group.CanCurrentUserPost == false,

                FacebookGroupExtractionMode.JoinRequiredGroups =>
                    group.RequiresJoin == true
                    || group.JoinRequirement == FacebookGroupJoinRequirement.JoinRequired,

                FacebookGroupExtractionMode.AdminApprovalGroups =>
                    group.RequiresAdminApproval == true
                    || group.ApprovalRequirement == FacebookGroupApprovalRequirement.AdminApprovalRequired,

                _ => false
            };
        }

        /// <summary>
        /// Creates the signal dictionary if it is missing and writes the search fields under fixed
        /// keys. Null values become empty strings, and a repeat call overwrites the same keys.
        /// </summary>
        private static void AddSearchMetadata(
            FacebookGroupInfo group,
            FacebookSearchResult result)
        {
            if (group == null || result == null)
            {
                return;
            }

            group.RawSignals ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            group.RawSignals["SearchKeyword"] = result.Keyword ?? string.Empty;
            group.RawSignals["SearchName"] = result.Name ?? string.Empty;
            group.RawSignals["SearchFacebookId"] = result.FacebookId ?? string.Empty;
            group.RawSignals["SourceAccountId"] = result.SourceAccountId ?? string.Empty;
            group.RawSignals["SourceAccountName"] = result.SourceAccountName ?? string.Empty;
        }

        /// <summary>
        /// Polls the page up to 30 times. A round that is not ready waits 700 ms, so a page that
        /// never loads gives up after roughly 21 seconds plus script time and returns without
        /// error. Script or JSON errors count as not ready.
        /// </summary>
        private async Task WaitForGroupPageAsync(
            PauseController? pauseController,
            CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < 30; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await WaitAsync(pauseController, cancellationToken);

                try
                {
                    // Reports only cheap readiness facts: whether the URL is a group URL, the body
                    // text length, the first h1 and a capped button count. Its own catch returns
                    // an empty string, which decodes to blank and counts as not ready.
                    var result = await _session.ExecuteScriptAsync(@"(() => {
    try {

        const url =
            location.href || '';

        const body =
            document.body?.innerText || '';

        const h1 =
            document.querySelector(
                'h1'
            )?.innerText || '';

        const buttons =
            Array.from(
                document.querySelectorAll(
                    'button,[role=""button""]'
                )
            )
            .map(
                x =>
                    (
                        x.innerText ||
                        x.getAttribute(
                            'aria-label'
                        ) ||
                        ''
                    ).trim()
            )
            .filter(
                x => x.length > 0
            )
            .slice(
                0,
                100
            );

        const isGroup =
            /facebook\.com\/groups\/([^/?#]+)/i
                .test(url);

        return JSON.stringify({
            group:
                isGroup,

            bodyLength:
                body.length,

            h1:
                h1,

            buttonsCount:
                buttons.length
        });
    }
    catch {
        return '';
    }
})();");

                    // WebView2 returns the script's string as a JSON literal, so it is decoded to
                    // the inner JSON text before parsing.
                    var json =
                        JsonSerializer.Deserialize<string>(
                            result
                        ) ?? string.Empty;

                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        using var doc =
                            JsonDocument.Parse(json);

                        var root =
                            doc.RootElement;

                        // Only a literal JSON true counts; a missing or other-typed property means
                        // not a group page.
                        var isGroup =
                            root.TryGetProperty(
                                "group",
                                out var g)
                            && g.ValueKind ==
                                JsonValueKind.True;

                        var h1 =
                            root.TryGetProperty(
                                "h1",
                                out var h)
                                ? h.GetString() ?? string.Empty
                                : string.Empty;

                        var bodyLength =
                            root.TryGetProperty(
                                "bodyLength",
                                out var b)
                                ? b.GetInt32()
                                : 0;

                        var buttonsCount =
                            root.TryGetProperty(
                                "buttonsCount",
                                out var c)
                                ? c.GetInt32()
                                : 0;

                        // Ready needs a group URL plus any one sign of content. For example, a
                        // blank h1 and a 300-character body still pass with 3 buttons, while a
                        // group URL with no h1, 100 characters and no buttons keeps polling.
                        if (isGroup &&
                            (
                                !string.IsNullOrWhiteSpace(h1) ||
                                bodyLength > 500 ||
                                buttonsCount > 0
                            ))
                        {
                            // After readiness is seen, one more second lets late content render.
                            // The break then skips the 700 ms poll delay.
                            await Task.Delay(
                                1000,
                                cancellationToken);

                            break;
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                await Task.Delay(
                    700,
                    cancellationToken);
            }
        }

        /* =====================================================
           EXTRACTION SCRIPTS
        ===================================================== */

        private static string BuildGroupExtractionScript()
        {
            // Gathers body text, button labels, aria labels, headings, og:title and the canonical
            // URL. The id is the path segment after /groups/ in the canonical URL, or in the
            // location if there is none. The name is the first heading, else og:title. has()
            // returns the first phrase found, case-insensitively, in the joined text. Its join
            // list also holds the bare word "join", so any text containing it sets joinText.
            // Output caps the body at 20000 characters, buttons and aria at 200 each, and headings
            // at 50. A thrown error returns an object with only an error field.
            return @"(() => {
    try {

        function clean(value) {
            return (value || '')
                .replace(/\s+/g, ' ')
                .trim();
        }

        function collectText(selector) {

            return Array.from(
                document.querySelectorAll(
                    selector
                )
            )
            .map(
                x =>
                    clean(
                        x.innerText ||
                        x.textContent ||
                        x.getAttribute(
                            'aria-label'
                        ) ||
                        ''
                    )
            )
            .filter(
                x =>
                    x.length > 0
            );
        }

        const bodyText =
            clean(
                document.body?.innerText ||
                document.body?.textContent ||
                ''
            );

        const buttons =
            collectText(
                'button,[role=""button""]'
            );

        const aria =
            Array.from(
                document.querySelectorAll(
                    '[aria-label]'
                )
            )
            .map(
                x =>
                    clean(
                        x.getAttribute(
                            'aria-label'
                        ) || ''
                    )
            )
            .filter(
                x => x.length > 0
            );

        const headings =
            collectText(
                'h1,h2,h3'
            );

        const metaTitle =
            document.querySelector(
                'meta[property=""og:title""]'
            )?.content || '';

        const canonical =
            document.querySelector(
                'link[rel=""canonical""]'
            );

        const canonicalUrl =
            canonical?.href ||
            location.href;

        let groupId = '';

        const idMatch =
            canonicalUrl.match(
                /facebook\.com\/groups\/([^/?#]+)/i
            );

        if (
            idMatch &&
            idMatch[1]
        ) {
            groupId =
                idMatch[1];
        }

        let groupName = '';

        if (
            headings.length > 0
        ) {
            groupName =
                headings[0];
        }

        if (!groupName) {
            groupName =
                clean(
                    metaTitle
                );
        }

        const signals = {

            privateText:
                false,

            publicText:
                false,

            joinText:
                false,

            adminApprovalText:
                false,

            postingOpenText:
                false,

            postingClosedText:
                false,

            privateSignals:
                [],

            publicSignals:
                [],

            joinSignals:
                [],

            adminSignals:
                [],

            postingOpenSignals:
                [],

            postingClosedSignals:
                []

        };

        function has(
            source,
            values
        ) {

            const text =
                source.join(
                    ' '
                )
                .toLowerCase();

            for (
                const value
                of values
            ) {

                if (
                    text.indexOf(
                        value.toLowerCase()
                    ) >= 0
                ) {
                    return value;
                }
            }

            return '';
        }

        // ==================================================
        // PRIVACY
        // ==================================================

        const privateFound =
            has(
                [
                    bodyText,
                    ...headings,
                    ...buttons,
                    ...aria
                ],
                [
                    'private group',
                    'this is a private group',
                    'private community',
                    'مجموعة خاصة',
                    'هذه مجموعة خاصة',
                    'جروب خاص'
                ]
            );

        const publicFound =
            has(
                [
                    bodyText,
                    ...headings,
                    ...buttons,
                    ...aria
                ],
                [
                    'public group',
                    'this is a public group',
                    'public community',
                    'مجموعة عامة',
                    'هذه مجموعة عامة',
                    'جروب عام'
                ]
            );

        if (privateFound) {

            signals.privateText =
                true;

            signals.privateSignals.push(
                privateFound
            );
        }

        if (publicFound) {

            signals.publicText =
                true;

            signals.publicSignals.push(
                publicFound
            );
        }


        // ==================================================
        // JOIN
        // ==================================================

        const joinValues = [

            'join group',
            'request to join',
            'request join',
            'join this group',

            'انضم إلى المجموعة',
            'انضمام إلى المجموعة',
            'طلب الانضمام',
            'طلب انضمام',
            'انضمام'

        ];

        for (
            const value
            of joinValues
        ) {

            const found =
                has(
                    [
                        ...buttons,
                        ...aria,
                        bodyText
                    ],
                    [value]
                );

            if (found) {

                signals.joinText =
                    true;

                signals.joinSignals.push(
                    found
                );
            }
        }


        // ==================================================
        // ADMIN APPROVAL
        // ==================================================

        const adminValues = [

            'admin approval',
            'requires admin approval',
            'waiting for admin approval',
            'approval from an admin',
            'approve your request',

            'موافقة المسؤول',
            'موافقة الأدمن',
            'بانتظار موافقة المسؤول',
            'بانتظار موافقة الأدمن',
            'موافقة المشرف'

        ];

        for (
            const value
            of adminValues
        ) {

            const found =
                has(
                    [
                        ...buttons,
                        ...aria,
                        bodyText
                    ],
                    [value]
                );

            if (found) {

                signals.adminApprovalText =
                    true;

                signals.adminSignals.push(
                    found
                );
            }
        }


        // ==================================================
        // POSTING OPEN
        // ==================================================

        const postingOpenValues = [

            'write something',
            'write a post',
            'create post',
            'create a post',
            'start a post',
            'post something',

            'اكتب شيئًا',
            'اكتب شيئا',
            'اكتب منشور',
            'إنشاء منشور',
            'إنشاء منشورًا'

        ];

        for (
            const value
            of postingOpenValues
        ) {

            const found =
                has(
                    [
                        ...buttons,
                        ...aria,
                        bodyText
                    ],
                    [value]
                );

            if (found) {

                signals.postingOpenText =
                    true;

                signals.postingOpenSignals.push(
                    found
                );
            }
        }


        // ==================================================
        // POSTING CLOSED
        // ==================================================

        const postingClosedValues = [

            'only admins can post',
            'only moderators can post',
            'admins can post',
            'only admins',
            'only moderators',
            'you cannot post',
            ""you can't post"",
            'posting is restricted',

            'النشر للأدمن فقط',
            'النشر للمسؤولين فقط',
            'المسؤولون فقط يمكنهم النشر',
            'الأدمن فقط يمكنه النشر',
            'لا يمكنك النشر',
            'النشر مقيد'

        ];

        for (
            const value
            of postingClosedValues
        ) {

            const found =
                has(
                    [
                        ...buttons,
                        ...aria,
                        bodyText
                    ],
                    [value]
                );

            if (found) {

                signals.postingClosedText =
                    true;

                signals.postingClosedSignals.push(
                    found
                );
            }
        }


        return JSON.stringify({

            id:
                groupId,

            name:
                groupName,

            url:
                canonicalUrl,

            bodyText:
                bodyText.substring(
                    0,
                    20000
                ),

            buttons:
                buttons.slice(
                    0,
                    200
                ),

            aria:
                aria.slice(
                    0,
                    200
                ),

            headings:
                headings.slice(
                    0,
                    50
                ),

            signals:
                signals

        });

    }
    catch (e) {

        return JSON.stringify({

            error:
                String(e)

        });
    }
})();";
        }

        /// <summary>
        /// Builds the script used by the current-page path. It returns a JSON array of link
        /// entries, each with id, name, url, context text and aria label.
        /// </summary>
        private static string BuildVisibleGroupsExtractionScript()
        {
            // Scans every anchor whose href contains /groups/. The first link per id wins, and
            // later links to the same group are skipped even if they carry more text. Context text
            // comes from the nearest article-role ancestor, else the nearest div, and is cut to
            // 5000 characters. The name is the link text, else its aria label. The scan stops at
            // 500 entries.
            return @"(() => {

    const result = [];

    function clean(value) {

        return (value || '')
            .replace(/\s+/g, ' ')
            .trim();

    }

    const links =
        document.querySelectorAll(
            'a[href*=""/groups/""]'
        );

    const seen =
        new Set();

    for (
        let i = 0;
        i < links.length;
        i++
    ) {

        const a =
            links[i];

        const href =
            a.href || '';

        const match =
            href.match(
                /facebook\.com\/groups\/([^/?#]+)/i
            );

        if (!match)
            continue;

        const id =
            match[1];

        if (seen.has(id))
            continue;

        seen.add(id);

        let container =
            a.closest(
                '[role=""article""]'
            ) ||
            a.closest(
                'div'
            );

        const text =
            clean(
                (
                    container ||
                    a
                ).innerText ||
                a.innerText ||
                ''
            );

        const aria =
            clean(
                a.getAttribute(
                    'aria-label'
                ) || ''
            );

        result.push({

            id:
                id,

            name:
                clean(
                    a.innerText ||
                    aria ||
                    ''
                ),

            url:
                href,

            text:
                text.substring(
                    0,
                    5000
                ),

            aria:
                aria

        });

        if (
            result.length >= 500
        ) {
            break;
        }
    }

    return JSON.stringify(
        result
    );

})();";
        }

        /// <summary>
        /// Returns null for blank script output, for a decode or parse failure, and for the
        /// script's error object. Callers cannot tell these cases apart.
        /// </summary>
        private static FacebookGroupInfo? ParseGroupResult(
            string scriptResult,
            string fallbackUrl)
        {
            if (string.IsNullOrWhiteSpace(scriptResult))
            {
                return null;
            }

            try
            {
                // First decode unwraps WebView2's string literal; the parse below reads the
                // script's own JSON.
                var json = JsonSerializer.Deserialize<string>(scriptResult) ?? string.Empty;

                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                using var document = JsonDocument.Parse(json);

                var root = document.RootElement;

                // The script's catch returns only this property, so its presence means no fields
                // were read.
                if (root.TryGetProperty("error", out _))
                {
                    return null;
                }

                return BuildGroupInfo(root, fallbackUrl);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a group from one link entry, classifying from its context text plus aria label. A
        /// missing id, or any exception, gives null.
        /// </summary>
        private static FacebookGroupInfo? ParseGroupElement(JsonElement element)
        {
            try
            {
                var id = GetString(element, "id");

                if (string.IsNullOrWhiteSpace(id))
                {
                    return null;
                }

                var name = GetString(element, "name");
                var url = GetString(element, "url");
                var text = GetString(element, "text");
                var aria = GetString(element, "aria");

                // ExtractedAt uses local time, as in BuildGroupInfo.
                var group = new FacebookGroupInfo
                {
                    Id = id,
                    Name = name,
                    Url = url,
                    DetectionSource = "Facebook DOM",
                    ExtractedAt = DateTime.Now
                };

                // Example: text "Private group · 3K members" with aria "Join group" joins to one
                // string, which sets privacy Closed and join required.
                ApplyClassification(group, CombineText(text, aria));

                group.RawSignals ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keeps the aria label so the reason for a classification can be checked later.
                group.RawSignals["ElementAria"] = aria;

                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Classifies first from the body text, then applies the script's signals on top. Signals
        /// only set fields when true, so they can change a value but never clear one.
        /// </summary>
        private static FacebookGroupInfo? BuildGroupInfo(JsonElement root, string fallbackUrl)
        {
            try
            {
                var id = GetString(root, "id");
                var name = GetString(root, "name");
                var url = GetString(root, "url");

                // Canonical URL first, else the URL the caller read before extraction.
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = fallbackUrl;
                }

                var bodyText = GetString(root, "bodyText");

                var group = new FacebookGroupInfo
                {
                    Id = id,
                    Name = name,
                    Url = url,
                    DetectionSource = "Facebook DOM",
                    ExtractedAt = DateTime.Now
                };

                ApplyClassification(group, bodyText);

                if (root.TryGetProperty("signals", out var signals))
                {
                    // Copies every signal, including the phrase arrays, under its script name as
                    // text for later inspection.
                    foreach (var prop in signals.EnumerateObject())
                    {
                        group.RawSignals[prop.Name] = prop.Value.ToString();
                    }

                    var privateText = GetBool(signals, "privateText");
                    var publicText = GetBool(signals, "publicText");
                    var joinText = GetBool(signals, "joinText");
                    var adminApprovalText = GetBool(signals, "adminApprovalText");
                    var postingOpenText = GetBool(signals, "postingOpenText");
                    var postingClosedText = GetBool(signals, "postingClosedText");

                    // Private wins when both phrases appear. For example, a page showing "Private
                    // group" and, in suggestions, "Public group" is marked Closed.
                    if (privateText)
                    {
                        group.Privacy = FacebookGroupPrivacy.Closed;
                    }
                    else if (publicText)
                    {
                        group.Privacy = FacebookGroupPrivacy.Open;
                    }

                    // Closed posting wins over open, so a page showing both "Write something" and
                    // "Only admins can post" is marked unable to post.
                    if (postingClosedText)
                    {
                        group.PostingPermission = FacebookGroupPostingPermission.Closed;
                        group.CanCurrentUserPost = false;
                    }
                    else if (postingOpenText)
                    {
                        group.PostingPermission = FacebookGroupPostingPermission.Open;
                        group.CanCurrentUserPost = true;
                    }

                    if (joinText)
                    {
                        group.JoinRequirement = FacebookGroupJoinRequirement.JoinRequired;
                        group.RequiresJoin = true;
                    }

                    if (adminApprovalText)
                    {
                        group.ApprovalRequirement =
                            FacebookGroupApprovalRequirement.AdminApprovalRequired;

                        group.RequiresAdminApproval = true;
                    }
                }

                // GetString returns non-string values as raw JSON, so these arrays are stored as
                // JSON array text.
                var buttons = GetString(root, "buttons");
                var aria = GetString(root, "aria");
                var headings = GetString(root, "headings");

                if (!string.IsNullOrWhiteSpace(buttons))
                {
                    group.RawSignals["Buttons"] = buttons;
                }

                if (!string.IsNullOrWhiteSpace(aria))
                {
                    group.RawSignals["AriaLabels"] = aria;
                }

                if (!string.IsNullOrWhiteSpace(headings))
                {
                    group.RawSignals["Headings"] = headings;
                }

                return group;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets privacy, posting, join and approval fields only on positive phrase matches, and
        /// never resets a field. Blank text changes nothing. The join list here has no bare "join",
        /// unlike the page script, so this pass matches join less often.
        /// </summary>
        private static void ApplyClassification(FacebookGroupInfo group, string text)
        {
            var value = text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Lowercased for the phrase search. ContainsAny also ignores case, so either step
            // alone is enough for English phrases.
            var lower = value.ToLowerInvariant();

            var isPrivate = ContainsAny(
                lower,
                "private group",
                "this is a private group",
                "private community",
                "مجموعة خاصة",
                "هذه مجموعة خاصة",
                "جروب خاص");

            var isPublic = ContainsAny(
                lower,
                "public group",
                "this is a public group",
                "public community",
                "مجموعة عامة",
                "هذه مجموعة عامة",
                "جروب عام");

            // Same precedence as the script signals: private beats public.
            if (isPrivate)
            {
                group.Privacy = FacebookGroupPrivacy.Closed;
            }
            else if (isPublic)
            {
                group.Privacy = FacebookGroupPrivacy.Open;
            }

            var postingClosed = ContainsAny(
                lower,
                "only admins can post",
                "only moderators can post",
                "admins can post",
                "only admins",
                "only moderators",
                "you cannot post",
                "you can't post",
                "posting is restricted",
                "النشر للأدمن فقط",
                "النشر للمسؤولين فقط",
                "المسؤولون فقط يمكنهم النشر",
                "الأدمن فقط يمكنه النشر",
                "لا يمكنك النشر",
                "النشر مقيد");

            var postingOpen = ContainsAny(
                lower,
                "write something",
                "write a post",
                "create post",
                "create a post",
                "start a post",
                "post something",
                "اكتب شيئًا",
                "اكتب شيئا",
                "اكتب منشور",
                "إنشاء منشور",
                "إنشاء منشورًا");

            // Closed posting beats open posting, so "Only admins can post" outranks a "Create
            // post" label on the same page.
            if (postingClosed)
            {
                group.PostingPermission = FacebookGroupPostingPermission.Closed;
                group.CanCurrentUserPost = false;
            }
            else if (postingOpen)
            {
                group.PostingPermission = FacebookGroupPostingPermission.Open;
                group.CanCurrentUserPost = true;
            }

            var joinRequired = ContainsAny(
                lower,
                "join group",
                "request to join",
                "request join",
                "join this group",
                "انضم إلى المجموعة",
                "انضمام إلى المجموعة",
                "طلب الانضمام",
                "طلب انضمام",
                "انضمام");

            if (joinRequired)
            {
                group.JoinRequirement = FacebookGroupJoinRequirement.JoinRequired;
                group.RequiresJoin = true;
            }

            var adminApproval = ContainsAny(
                lower,
                "admin approval",
                "requires admin approval",
                "waiting for admin approval",
                "approval from an admin",
                "approve your request",
                "موافقة المسؤول",
                "موافقة الأدمن",
                "بانتظار موافقة المسؤول",
                "بانتظار موافقة الأدمن",
                "موافقة المشرف");

            if (adminApproval)
            {
                group.ApprovalRequirement = FacebookGroupApprovalRequirement.AdminApprovalRequired;
                group.RequiresAdminApproval = true;
            }
        }

        /// <summary>
        /// Only a JSON true counts; a missing property, false, or the string "true" all give false.
        /// </summary>
        private static bool GetBool(JsonElement element, string property)
        {
            if (!element.TryGetProperty(property, out var value))
            {
                return false;
            }

            return value.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Skips blank parts, trims the rest and joins them with single spaces. For example, ("  a
        /// ", "", "b") gives "a b".
        /// </summary>
        private static string CombineText(params string[] values)
        {
            return string.Join(
                " ",
                values
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim()));
        }

        /// <summary>
        /// Returns true on the first phrase found anywhere in the text, ignoring case. Blank text
        /// never matches, and blank phrases are skipped.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                if (text.Contains(
                    value,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A missing property gives an empty string and a JSON string gives its value. Other kinds
        /// give their ToString text, so numbers come back as digits and arrays as raw JSON.
        /// </summary>
        private static string GetString(JsonElement element, string property)
        {
            if (!element.TryGetProperty(property, out var value))
            {
                return string.Empty;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }

            return value.ToString();
        }

        /// <summary>
        /// Keys by Id ignoring case, so "ABC" and "abc" are one group. A later duplicate replaces
        /// an earlier one, and null or Id-less entries are dropped.
        /// </summary>
        private static List<FacebookGroupInfo> Deduplicate(
            IEnumerable<FacebookGroupInfo> groups)
        {
            var dict =
                new Dictionary<string, FacebookGroupInfo>(
                    StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                if (group == null || string.IsNullOrWhiteSpace(group.Id))
                {
                    continue;
                }

                dict[group.Id] = group;
            }

            return new List<FacebookGroupInfo>(dict.Values);
        }

        private static string NormalizeGroupKey(FacebookSearchResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.FacebookId))
            {
                return "id:" + result.FacebookId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(result.Url))
            {
                return "url:" + NormalizeUrl(result.Url);
            }

            return "name:" + (result.Name ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            try
            {
                var uri = new Uri(url);
                return uri.GetLeftPart(UriPartial.Path).TrimEnd('/').ToLowerInvariant();
            }
            catch
            {
                return url.Trim().TrimEnd('/').ToLowerInvariant();
            }
        }

        /// <summary>
        /// Blank names become a fixed placeholder label, so status lines never show an empty name.
        /// </summary>
        private static string SafeName(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return "بدون اسم";
        }

        /// <summary>
        /// A plain substring test, case-insensitive, so any host ending in facebook.com followed by
        /// /groups/ counts, for example "m.facebook.com/groups/x".
        /// </summary>
        private static bool IsGroupUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return url.Contains(
                "facebook.com/groups/",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks cancellation before and after the pause wait, so a run cancelled while paused
        /// throws on resume instead of doing one more step.
        /// </summary>
        private static async Task WaitAsync(
            PauseController? pauseController,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (pauseController != null)
            {
                await pauseController.WaitIfPausedAsync(cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
