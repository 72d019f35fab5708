/*
 * Gathers commenters and reactors from one post shown in the given WebView2. ExtractAllAsync
 * navigates, polls through WaitForContentAsync until comment or reaction markup appears, runs the
 * BuildExtractionScript script once, and maps each item to a FacebookPostInteraction, cleaning
 * strings, mapping the reaction label and pulling a phone number from comment text. The
 * comments-only and reactions-only methods call it and filter the result, so each still navigates
 * and extracts everything. Nothing scrolls, so only what is rendered after loading is read.
 */
using FenbeRo.Platforms.Facebook.Models;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookPostInteractionsExtractor
    {
        private readonly WebView2 _webView;
        private readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

        public FacebookPostInteractionsExtractor(WebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        }

        public async Task<List<FacebookPostInteraction>> ExtractAllAsync(
            string postUrl,
            string accountId,
            string accountName,
            int maxInteractions = 500)
        {
            var results = new List<FacebookPostInteraction>();

            // A WebView2 whose core is not yet created, or a blank URL, yields an empty list
            // before any navigation happens.
            if (_webView.CoreWebView2 == null || string.IsNullOrWhiteSpace(postUrl))
                return results;

            // 1. الانتقال لصفحة المنشور
            _webView.CoreWebView2.Navigate(postUrl);
            // Navigate returns before the page loads, so a fixed 3 s wait comes before polling for
            // content.
            await Task.Delay(3000);

            // 2. الانتظار حتى تحميل المحتوى
            await WaitForContentAsync();

            // 3. استخراج البيانات عبر JavaScript
            var script = BuildExtractionScript(maxInteractions);
            // ExecuteScriptAsync returns the script's value JSON-encoded; since the script returns
            // a string, raw is a quoted JSON literal.
            var raw = await _webView.CoreWebView2.ExecuteScriptAsync(script);

            if (string.IsNullOrWhiteSpace(raw))
                return results;

            try
            {
                // The first decode unwraps that literal into the array text; the second parses the
                // array itself.
                var jsonString = JsonSerializer.Deserialize<string>(raw, _jsonOptions);
                if (string.IsNullOrWhiteSpace(jsonString))
                    return results;

                var items = JsonSerializer.Deserialize<List<BrowserInteractionItem>>(
                    jsonString,
                    _jsonOptions);

                if (items == null)
                    return results;

                foreach (var item in items)
                {
                    // Clean turns null or blank into an empty string, but PhoneNumber stays null
                    // when none is found. IsPublicProfile is true whenever the script produced any
                    // profile URL, which happens whenever an author link was found.
                    var interaction = new FacebookPostInteraction
                    {
                        PostUrl = postUrl,
                        UserId = Clean(item.UserId),
                        UserName = Clean(item.UserName),
                        UserProfileUrl = Clean(item.ProfileUrl),
                        UserAvatarUrl = Clean(item.AvatarUrl),
                        Type = ParseInteractionType(item.ReactionType),
                        CommentText = Clean(item.CommentText),
                        CommentId = Clean(item.CommentId),
                        PhoneNumber = ExtractPhoneNumber(item.CommentText),
                        IsPublicProfile = !string.IsNullOrWhiteSpace(item.ProfileUrl),
                        SourceAccountId = accountId ?? "",
                        SourceAccountName = accountName ?? ""
                    };

                    results.Add(interaction);
                }
            }
            catch (Exception)
            {
                // في حالة الفشل، نرجع ما تم جمعه
            }

            return results;
        }

        public async Task<List<FacebookPostInteraction>> ExtractCommentsOnlyAsync(
            string postUrl,
            string accountId,
            string accountName,
            int maxComments = 200)
        {
            // maxComments caps all interactions, not just comments; because the script collects
            // comments before reactions, comments fill the cap first.
            var all = await ExtractAllAsync(postUrl, accountId, accountName, maxComments);
            return all.FindAll(x => x.Type == InteractionType.Comment);
        }

        public async Task<List<FacebookPostInteraction>> ExtractReactionsOnlyAsync(
            string postUrl,
            string accountId,
            string accountName,
            int maxReactions = 500)
        {
            // Reactions get only the slots left after comments: with 500 and 120 comments on the
            // page, at most 380 reactions are read before filtering.
            var all = await ExtractAllAsync(postUrl, accountId, accountName, maxReactions);
            return all.FindAll(x => x.Type != InteractionType.Comment);
        }

        /// <summary>
        /// Polls every 500 ms for up to 15 s until a comment role or an aria-label containing
        /// comment or reaction appears. On timeout it returns quietly, and extraction still runs on
        /// whatever has loaded.
        /// </summary>
        private async Task WaitForContentAsync()
        {
            var endTime = DateTime.Now.AddSeconds(15);
            while (DateTime.Now < endTime)
            {
                var checkScript = @"(function() {
                return document.querySelector('[role=""comment""]') !== null ||
                       document.querySelector('[aria-label*=""comment""]') !== null ||
                       document.querySelector('[aria-label*=""reaction""]') !== null;
            })();";

                var result = await _webView.CoreWebView2.ExecuteScriptAsync(checkScript);
                // The script's boolean arrives as the JSON text true or false; the
                // null-conditional guards a null result.
                if (result?.Trim().ToLower() == "true")
                    break;

                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Interpolated verbatim string: doubled braces become literal JS braces, {max} inserts the
        /// cap, and doubled quotes become quotes inside the selectors. One seen map, keyed by id or
        /// else name, spans both passes, so someone who commented and reacted appears only as a
        /// comment; entries lacking both id and name share the empty key, so only the first is
        /// kept.
        /// </summary>
        private string BuildExtractionScript(int max)
        {
            // Comments come first, from role=comment or comment pagelets: the author is the first
            // user, profile.php or role=link anchor, the text is the first dir=auto element, and
            // items with neither name nor text are dropped. getProfileFromLink takes the id only
            // from an id= query and strips the rest of the query from the URL, so
            // /profile.php?id=12345&ref=x gives url ending /profile.php?id=12345 and id 12345.
            // Reactions come from elements whose aria-label holds reacted or Like, typed by the
            // first of love, haha, wow, sad or angry found in the lowercased label, otherwise Like.
            return $@"
        (function() {{
            var max = {max};
            var output = [];
            var seen = {{}};
            
            function clean(v) {{
                if (!v) return '';
                return String(v).replace(/\s+/g, ' ').trim();
            }}
            
            function getProfileFromLink(el) {{
                if (!el) return {{ id: '', url: '', name: '' }};
                var href = el.getAttribute('href') || '';
                if (href.indexOf('facebook.com') === -1) href = 'https://www.facebook.com' + href;
                
                // استخراج ID
                var idMatch = href.match(/[?&]id=(\d+)/);
                var id = idMatch ? idMatch[1] : '';
                
                // استخراج الاسم
                var name = clean(el.getAttribute('aria-label')) || 
                          clean(el.textContent) || '';
                
                return {{ id: id, url: href.split('?')[0] + (id ? '?id=' + id : ''), name: name }};
            }}
            
            // 1. استخراج التعليقات
            var comments = document.querySelectorAll('[role=""comment""], [data-pagelet*=""comment""]');
            comments.forEach(function(c) {{
                if (output.length >= max) return;
                
                var authorLink = c.querySelector('a[href*=""/user""], a[href*=""profile.php""], a[role=""link""]');
                var profile = getProfileFromLink(authorLink);
                
                var textEl = c.querySelector('[dir=""auto""]');
                var text = clean(textEl ? textEl.textContent : '');
                
                if (!profile.name && !text) return;
                
                var key = profile.id || profile.name;
                if (seen[key]) return;
                seen[key] = true;
                
                output.push({{
                    UserId: profile.id,
                    UserName: profile.name,
                    ProfileUrl: profile.url,
                    AvatarUrl: '',
                    ReactionType: 'Comment',
                    CommentText: text,
                    CommentId: c.getAttribute('data-comment-id') || ''
                }});
            }});
            
            // 2. استخراج الإعجابات (لو الظاهر)
            var reactions = document.querySelectorAll('[aria-label*=""reacted""], [aria-label*=""Like""]');
            reactions.forEach(function(r) {{
                if (output.length >= max) return;
                
                var link = r.closest('a') || r.querySelector('a');
                var profile = getProfileFromLink(link);
                if (!profile.name) return;
                
                var key = profile.id || profile.name;
                if (seen[key]) return;
                seen[key] = true;
                
                var label = clean(r.getAttribute('aria-label')).toLowerCase();
                var type = 'Like';
                if (label.indexOf('love') !== -1) type = 'Love';
                else if (label.indexOf('haha') !== -1) type = 'Haha';
                else if (label.indexOf('wow') !== -1) type = 'Wow';
                else if (label.indexOf('sad') !== -1) type = 'Sad';
                else if (label.indexOf('angry') !== -1) type = 'Angry';
                
                output.push({{
                    UserId: profile.id,
                    UserName: profile.name,
                    ProfileUrl: profile.url,
                    AvatarUrl: '',
                    ReactionType: type,
                    CommentText: '',
                    CommentId: ''
                }});
            }});
            
            return JSON.stringify(output);
        }})();";
        }

        /// <summary>
        /// Matching is case-insensitive; blank and unrecognised labels both fall back to Like, so
        /// an unexpected label never fails the mapping.
        /// </summary>
        private InteractionType ParseInteractionType(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return InteractionType.Like;

            return type.ToLower() switch
            {
                "comment" => InteractionType.Comment,
                "share" => InteractionType.Share,
                "love" => InteractionType.Love,
                "haha" => InteractionType.Haha,
                "wow" => InteractionType.Wow,
                "sad" => InteractionType.Sad,
                "angry" => InteractionType.Angry,
                _ => InteractionType.Like
            };
        }

        /// <summary>
        /// Returns the first digit run the pattern fits, or null for blank text or no match.
        /// </summary>
        private string ExtractPhoneNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // An optional prefix (+20, 20, 0020 or 01), an optional 0 or 1, then 9 or 10 digits.
            // For 01012345678, taking the optional 0 greedily leaves only eight digits, so it is
            // dropped and the match is 01 plus 012345678, which is the whole string.
            var match = Regex.Match(text, @"(\+?20|0020|01)?[01]?[0-9]{9,10}");
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// Only trims, because the script's clean already collapsed inner whitespace.
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// Mirrors the script's output keys; defaults keep fields non-null when a key is absent.
        /// </summary>
        private sealed class BrowserInteractionItem
        {
            public string UserId { get; set; } = "";
            public string UserName { get; set; } = "";
            public string ProfileUrl { get; set; } = "";
            public string AvatarUrl { get; set; } = "";
            public string ReactionType { get; set; } = "";
            public string CommentText { get; set; } = "";
            public string CommentId { get; set; } = "";
        }
    }
}
