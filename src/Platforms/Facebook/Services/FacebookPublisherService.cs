/*
 * Drives one post through the site inside the session's embedded WebView2 browser. PublishAsync
 * runs the steps in a fixed order: suppress leave-page prompts, navigate to the target, click the
 * composer prompt, optionally attach files, assemble and insert the text, verify its length, then
 * click publish. Page work is done two ways. Injected JavaScript locates elements and returns
 * pipe-separated "OK|..." or "FAIL|..." strings, and DevTools Protocol calls on CoreWebView2 send
 * real mouse and text input at the coordinates those scripts report. Every step goes through
 * WaitForTaskControlAsync, so a shared PauseController and CancellationToken can halt or abort the
 * sequence between steps.
 */
using System.Text.Json;
using FenbeRo.Core.Remote;
using FenbeRo.Core.Tasks;

namespace FenbeRo.Platforms.Facebook.Services;

public sealed class FacebookPublisherService
{
    /// <summary>
    /// Owns the browser. Every script and DevTools call goes through its CurrentWebView, so a
    /// replaced WebView changes what later steps act on.
    /// </summary>
    private readonly FacebookSessionService _session;
    /// <summary>
    /// Supplies the optional promotional text. Its call takes no token, so cancellation is checked
    /// again after it returns.
    /// </summary>
    private readonly ApiClient _apiClient;
    /// <summary>
    /// Holds the CoreWebView2 instance that already has the document-created beforeunload script.
    /// It is compared by reference only, so a new CoreWebView2 gets the script registered again. It
    /// is set only after registration succeeds, so a failed registration is retried on the next
    /// publish.
    /// </summary>
    private object? _beforeUnloadHookedWebView;

    /// <summary>
    /// The caller-info parameters are filled in at each call site, so every log line records the
    /// file, line and member that wrote it without passing them by hand.
    /// </summary>
    private static void DebugLog(
        string message,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        DebugConsole.Log(message, file, line, member);
    }

    /// <summary>
    /// A null session is rejected here because every method dereferences _session without checking
    /// it.
    /// </summary>
    public FacebookPublisherService(FacebookSessionService session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _apiClient = new ApiClient();
    }

    /// <summary>
    /// Checks cancellation both before and after a possible pause. A cancel that arrives while
    /// paused, or just as the pause is released, is thrown before the next step runs. With no
    /// PauseController only the two cancellation checks happen.
    /// </summary>
    private async Task WaitForTaskControlAsync(
        PauseController? pauseController,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (pauseController is not null)
        {
            await pauseController.WaitIfPausedAsync(cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Waits the given time while still honoring pause and cancel. Task.Delay itself stops early on
    /// cancellation, but a pause that starts mid-delay takes effect only when the delay ends. For
    /// example, 3000 ms with a pause at 1000 ms still waits the full 3000 ms, then blocks in the
    /// second check.
    /// </summary>
    private async Task DelayWithTaskControlAsync(
        int milliseconds,
        PauseController? pauseController,
        CancellationToken cancellationToken)
    {
        await WaitForTaskControlAsync(pauseController, cancellationToken);

        await Task.Delay(
            milliseconds,
            cancellationToken);

        await WaitForTaskControlAsync(pauseController, cancellationToken);
    }

    /// <summary>
    /// Keeps the page's leave prompts from holding navigation. It is called just before
    /// NavigateAsync in PublishAsync, so leaving a page with an open draft does not stall on a
    /// confirm dialog. All errors are only logged, so publishing continues even if this fails.
    /// </summary>
    private async Task DisableFacebookBeforeUnloadAsync()
    {
        var webView = _session.CurrentWebView;

        // With no WebView or no initialized CoreWebView2 there is nothing to patch, and the method
        // quietly returns.
        if (webView?.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            if (!ReferenceEquals(
                    _beforeUnloadHookedWebView,
                    webView.CoreWebView2))
            {
                // A document-created script runs in every later document of this CoreWebView2. A
                // window flag makes it a no-op if it runs twice in one document. It then makes
                // onbeforeunload ignore assignments, and wraps addEventListener once (marked on
                // the prototype) to drop beforeunload listeners added to window. Through the
                // unwrapped addEventListener it also adds a capturing listener that stops the
                // event's other listeners and leaves returnValue empty, since cancelling the event
                // or a non-empty returnValue asks for the leave prompt, and overrides returnValue
                // on the event prototype when that property is configurable. Every part sits in
                // its own try so one failing patch does not stop the rest.
                const string startupScript = """
                (() => {
                    try {
                        const BLOCK_KEY =
                            '__EG_FB_BEFOREUNLOAD_BLOCKED__';

                        if (window[BLOCK_KEY])
                            return;

                        window[BLOCK_KEY] = true;

                        const originalAdd =
                            EventTarget.prototype.addEventListener;

                        try {
                            Object.defineProperty(
                                window,
                                'onbeforeunload',
                                {
                                    configurable: true,
                                    enumerable: true,
                                    get: function () {
                                        return null;
                                    },
                                    set: function (_) {
                                        return null;
                                    }
                                }
                            );
                        } catch (_) {}

                        try {
                            if (!EventTarget.prototype.__EG_FB_ADD_PATCHED__) {

                                EventTarget.prototype.addEventListener =
                                    function (type, listener, options) {

                                        try {

                                            if (
                                                this === window &&
                                                String(type).toLowerCase() ===
                                                    'beforeunload'
                                            ) {
                                                return;
                                            }

                                        } catch (_) {}

                                        return originalAdd.call(
                                            this,
                                            type,
                                            listener,
                                            options
                                        );
                                    };

                                EventTarget.prototype.__EG_FB_ADD_PATCHED__ =
                                    true;
                            }

                        } catch (_) {}

                        try {

                            originalAdd.call(
                                window,
                                'beforeunload',
                                function (event) {

                                    try {

                                        event.stopImmediatePropagation();

                                        event.returnValue = '';

                                    } catch (_) {}

                                },
                                true
                            );

                        } catch (_) {}

                        try {

                            const proto =
                                Object.getPrototypeOf(
                                    new BeforeUnloadEvent(
                                        'beforeunload'
                                    )
                                );

                            const descriptor =
                                Object.getOwnPropertyDescriptor(
                                    proto,
                                    'returnValue'
                                );

                            if (
                                descriptor &&
                                descriptor.configurable
                            ) {

                                Object.defineProperty(
                                    proto,
                                    'returnValue',
                                    {
                                        configurable: true,
                                        enumerable:
                                            descriptor.enumerable,

                                        get: function () {
                                            return '';
                                        },

                                        set: function (_) {
                                            return true;
                                        }
                                    }
                                );
                            }

                        } catch (_) {}

                    } catch (_) {}
                })();
                """;

                // Registration affects documents created after this call, which is why the
                // separate script below also runs against the document already loaded.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(startupScript);

                _beforeUnloadHookedWebView = webView.CoreWebView2;
            }

            // Patches the current document immediately: it clears any assigned onbeforeunload and
            // adds a capturing listener that stops the event without cancelling it. Handlers the
            // page added earlier with addEventListener are not removed; the capturing listener
            // stops them from running.
            const string script = """
                (() => {

                    try {
                        window.onbeforeunload = null;
                    } catch (_) {}

                    try {

                        window.addEventListener(
                            'beforeunload',
                            function (event) {

                                try {

                                    event.stopImmediatePropagation();

                                    event.returnValue = '';

                                } catch (_) {}

                            },
                            true
                        );

                    } catch (_) {}

                    return 'OK';

                })();
                """;

            await _session.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugLog("DisableFacebookBeforeUnloadAsync ERROR: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the server's promotional text trimmed, or an empty string when the response is
    /// unsuccessful, disabled, or blank. Any other failure also yields an empty string, so a server
    /// problem only drops the extra line and never stops a post. Cancellation is the one exception
    /// that is rethrown.
    /// </summary>
    private async Task<string> GetPublisherAdvertisementAsync(
        PauseController? pauseController,
        CancellationToken cancellationToken)
    {
        try
        {
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            var response = await _apiClient.GetPublisherAdvertisementAsync();

            // The API call is not given the token, so a cancel that happened during the request is
            // noticed here instead.
            cancellationToken.ThrowIfCancellationRequested();

            if (!response.Success ||
                !response.Enabled ||
                string.IsNullOrWhiteSpace(response.Text))
            {
                return string.Empty;
            }

            return response.Text.Trim();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            DebugLog("GetPublisherAdvertisementAsync ERROR: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns true only when every step completed. Failures surface as exceptions: an
    /// InvalidOperationException for a missing session, the composer, empty text or the publish
    /// click, and OperationCanceledException for a cancel. onStatus is invoked directly on this
    /// thread, so it must not be null and should be quick.
    /// </summary>
    public async Task<bool> PublishAsync(
        string targetUrl,
        string text,
        string link,
        List<string>? imagePaths,
        Action<string> onStatus,
        PauseController? pauseController = null,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any page work, so a bad call never navigates away from the
        // current page.
        if (!_session.IsReady)
        {
            throw new InvalidOperationException("جلسة Facebook غير جاهزة.");
        }

        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            throw new ArgumentException(
                "رابط الهدف مطلوب.",
                nameof(targetUrl));
        }

        await WaitForTaskControlAsync(pauseController, cancellationToken);
        onStatus("جاري فتح الهدف...");
        // This runs before navigation so the prompt suppression is already in place when the
        // current page unloads.
        await DisableFacebookBeforeUnloadAsync();
        await WaitForTaskControlAsync(pauseController, cancellationToken);
        await _session.NavigateAsync(targetUrl);
        // Fixed three-second wait for the target page to render. Nothing here confirms the load
        // finished, so a slow page leads to the composer script failing below.
        await DelayWithTaskControlAsync(3000, pauseController, cancellationToken);

        onStatus("جاري فتح محرر النشر...");
        await WaitForTaskControlAsync(pauseController, cancellationToken);

        // The script clicks the best-scoring "write something" prompt and returns "OK" or
        // "FAIL|reason". Only the "OK" prefix is accepted; anything else, including a null result,
        // aborts the publish with the raw result in the message.
        var openResult = await _session.ExecuteScriptAsync(
            BuildOpenComposerScript());

        cancellationToken.ThrowIfCancellationRequested();

        // Strips whitespace and any surrounding double quotes so the prefix checks see the bare
        // text the script returned.
        openResult = openResult?.Trim().Trim('"');

        if (string.IsNullOrWhiteSpace(openResult) ||
            !openResult.StartsWith("OK"))
        {
            throw new InvalidOperationException(
                "فشل الضغط على زر اكتب شيئًا. النتيجة: " + openResult);
        }

        onStatus("✅ تم الضغط على زر اكتب شيئًا.");

        await DelayWithTaskControlAsync(1000, pauseController, cancellationToken);
        await WaitForTaskControlAsync(pauseController, cancellationToken);

        if (imagePaths != null && imagePaths.Count > 0)
        {
            onStatus("جاري إرفاق الصور...");
            await WaitForTaskControlAsync(pauseController, cancellationToken);
            // The result of the photo-button click is not checked. UploadFilesAsync below searches
            // for a file input on its own, so a missed click only matters if the input appears
            // only after that click.
            await _session.ExecuteScriptAsync(BuildClickPhotoButtonScript());

            cancellationToken.ThrowIfCancellationRequested();

            await DelayWithTaskControlAsync(1200, pauseController, cancellationToken);

            // Upload failure is not fatal: the status reports a text-only post and the flow
            // continues. The extra three-second wait is spent only when files were actually
            // attached.
            var uploaded =
                await UploadFilesAsync(
                    imagePaths.ToArray(),
                    pauseController,
                    cancellationToken);

            onStatus(
                uploaded
                    ? "تم إرفاق الصور، جاري المعالجة..."
                    : "تحذير: تعذر إرفاق الصور، سيتم النشر بالنص فقط.");

            if (uploaded)
            {
                await DelayWithTaskControlAsync(3000, pauseController, cancellationToken);
            }
        }

        await WaitForTaskControlAsync(pauseController, cancellationToken);

        // Builds the post body. Text is trimmed and the link goes on its own line, with a blank
        // line before any promotional text. Example: text " Hi ", link "L" and ad "Ad" give
        // "Hi\nL\n\nAd". With empty text and no link, the ad alone becomes the body.
        var fullText = text?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(link))
        {
            if (!string.IsNullOrWhiteSpace(fullText))
            {
                fullText += "\n";
            }

            fullText += link.Trim();
        }

        var advertisement =
            await GetPublisherAdvertisementAsync(
                pauseController,
                cancellationToken);

        if (!string.IsNullOrWhiteSpace(advertisement))
        {
            if (!string.IsNullOrWhiteSpace(fullText))
            {
                fullText += "\n\n";
            }

            fullText += advertisement;

            DebugLog("Publisher advertisement appended. Length=" + advertisement.Length);
        }

        // Reached only when text, link and promotional text are all blank. By this point the
        // composer is already open and any images are attached.
        if (string.IsNullOrWhiteSpace(fullText))
        {
            throw new InvalidOperationException(
                "النص والرابط فارغان.");
        }

        onStatus("جاري تحديد محرر Facebook...");
        await WaitForTaskControlAsync(pauseController, cancellationToken);
        onStatus("جاري كتابة النص...");

        // A false result is only logged. The length check below reports success or a warning, and
        // publishing still goes ahead, so a post can be published without its text.
        if (!await CdpTypeAsync(fullText, pauseController, cancellationToken))
        {
            DebugLog("WARNING: CdpTypeAsync returned false.");
        }

        await DelayWithTaskControlAsync(1000, pauseController, cancellationToken);
        await WaitForTaskControlAsync(pauseController, cancellationToken);

        // Reads the visible text length of the marked editor as "LEN:n".
        var lenResult = await _session.ExecuteScriptAsync(
            BuildCheckLengthScript());

        lenResult = lenResult?.Trim().Trim('"');

        DebugLog("Facebook Editor Length Result: " + lenResult);

        var length = 0;

        if (!string.IsNullOrWhiteSpace(lenResult) &&
            lenResult.StartsWith("LEN:"))
        {
            // TryParse leaves length at 0 on failure, so a malformed result falls into the warning
            // branch. Example: "LEN:42" gives Substring(4) "42", so length is 42.
            int.TryParse(lenResult.Substring(4), out length);
        }

        if (length > 0)
        {
            onStatus($"✅ تم إدخال النص بنجاح ({length} حرف).");
        }
        else
        {
            DebugLog(
                "WARNING: لم يتمكن فحص LEN من قراءة النص.");
        }

        await WaitForTaskControlAsync(pauseController, cancellationToken);
        onStatus("جاري الضغط على زر نشر...");

        await DelayWithTaskControlAsync(500, pauseController, cancellationToken);

        // A failed locate or click is the one late failure that throws, so callers can tell a post
        // that was never submitted from one that was.
        if (!await ClickPublishButtonAsync(pauseController, cancellationToken))
        {
            throw new InvalidOperationException(
                "تعذر الضغط على زر نشر Facebook.");
        }

        onStatus("✅ تم الضغط على زر نشر.");

        // Fixed four-second wait after the click before reporting completion. Nothing here
        // confirms the post actually appeared.
        await DelayWithTaskControlAsync(4000, pauseController, cancellationToken);

        onStatus("✅ تم تنفيذ عملية النشر.");

        return true;
    }

    /// <summary>
    /// Attaches files by setting them straight onto the page's first input[type=file] through the
    /// DevTools DOM domain, without opening a file dialog. It returns false when there is no
    /// browser, no file input, or any error, and rethrows only cancellation.
    /// </summary>
    private async Task<bool> UploadFilesAsync(
        string[] files,
        PauseController? pauseController,
        CancellationToken cancellationToken)
    {
        var webView = _session.CurrentWebView;

        if (webView?.CoreWebView2 is null)
            return false;

        try
        {
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            // DOM.enable must come before DOM.getDocument and DOM.querySelector so that node ids
            // are issued and stay valid for the later calls.
            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "DOM.enable",
                "{}");

            cancellationToken.ThrowIfCancellationRequested();

            var docResult =
                await webView.CoreWebView2
                    .CallDevToolsProtocolMethodAsync(
                        "DOM.getDocument",
                        "{}");

            cancellationToken.ThrowIfCancellationRequested();

            using var docJson =
                JsonDocument.Parse(docResult);

            var rootId =
                docJson.RootElement
                    .GetProperty("root")
                    .GetProperty("nodeId")
                    .GetInt32();

            // The selector matches only the first file input in document order. If the page holds
            // several, this one is not necessarily the composer's.
            var queryParams =
                $@"{{ ""nodeId"": {rootId}, ""selector"": ""input[type='file']"" }}";

            var qResult =
                await webView.CoreWebView2
                    .CallDevToolsProtocolMethodAsync(
                        "DOM.querySelector",
                        queryParams);

            cancellationToken.ThrowIfCancellationRequested();

            using var resJson =
                JsonDocument.Parse(qResult);

            var nodeId =
                resJson.RootElement
                    .GetProperty("nodeId")
                    .GetInt32();

            // DOM.querySelector reports no match as nodeId 0, which is treated as "no upload
            // input".
            if (nodeId == 0)
            {
                return false;
            }

            // Serializing the paths as a JSON array escapes backslashes and quotes in Windows
            // paths, so the hand-built payload stays valid JSON. The paths are passed as given, so
            // they need to be full paths the browser process can read.
            var filesArray =
                JsonSerializer.Serialize(files);

            var setFiles =
                $@"{{ ""nodeId"": {nodeId}, ""files"": {filesArray} }}";

            await WaitForTaskControlAsync(pauseController, cancellationToken);

            await webView.CoreWebView2
                .CallDevToolsProtocolMethodAsync(
                    "DOM.setFileInputFiles",
                    setFiles);

            cancellationToken.ThrowIfCancellationRequested();

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Produces a page script that picks the composer prompt by score and clicks it. Candidates are
    /// visible elements (at least 100x30) whose normalized text is at most 100 characters and
    /// contains one of the Arabic or English keywords. Each is lifted to its nearest role=button or
    /// button ancestor, which must be at least 250x35 and not within 150 px of the viewport top.
    /// Scores add 500 for role=button and 300 for width over 400, plus the top offset capped at
    /// 800. Example: a role=button 500 px wide at top 320 scores 1120. Normalization lowercases,
    /// collapses whitespace and maps the listed character ranges so page text and keywords compare
    /// in one form.
    /// </summary>
    private static string BuildOpenComposerScript()
    {
        return @"(() => {

    function normalize(text) {

        return (text || '')
            .replace(/[\u064B-\u0652\u0670]/g, '')
            .replace(/[\u0622\u0623\u0625]/g, 'ا')
            .replace(/\u0629/g, 'ه')
            .replace(/\s+/g, ' ')
            .trim()
            .toLowerCase();

    }

    function visible(el) {

        if (!el)
            return false;

        const rect =
            el.getBoundingClientRect();

        const style =
            window.getComputedStyle(el);

        if (rect.width < 100 ||
            rect.height < 30)
            return false;

        if (style.display === 'none' ||
            style.visibility === 'hidden' ||
            style.opacity === '0')
            return false;

        return true;
    }

    const keywords = [
        'اكتب شيئ',
        'بم تفكر',
        'قل شيئ',
        'write something',
        ""what's on your mind""
    ];

    const elements =
        document.querySelectorAll(
            '[role=""button""], button, div, span'
        );

    let best = null;
    let bestScore = -999999;

    for (let i = 0; i < elements.length; i++) {

        const el = elements[i];

        if (!visible(el))
            continue;

        const text =
            normalize(
                el.innerText ||
                el.textContent ||
                ''
            );

        if (!text || text.length > 100)
            continue;

        let matched = false;

        for (let k = 0; k < keywords.length; k++) {

            if (text.includes(keywords[k])) {

                matched = true;
                break;

            }

        }

        if (!matched)
            continue;

        let target =
            el.closest('[role=""button""]') ||
            el.closest('button') ||
            el;

        if (!visible(target))
            continue;

        const rect =
            target.getBoundingClientRect();

        if (rect.width < 250 ||
            rect.height < 35)
            continue;

        if (rect.top < 150)
            continue;

        let score = 0;

        if (
            target.getAttribute('role') ===
            'button'
        )
        {
            score += 500;
        }

        if (rect.width > 400)
            score += 300;

        score += Math.min(rect.top, 800);

        if (score > bestScore) {

            bestScore = score;
            best = target;

        }

    }

    if (!best)
        return 'FAIL|BUTTON_NOT_FOUND';

    try {

        best.scrollIntoView({
            block: 'center',
            inline: 'center',
            behavior: 'instant'
        });

    }
    catch (e) {}

    try {

        best.click();

        return 'OK';

    }
    catch (e) {

        return 'FAIL|CLICK_ERROR|' +
            String(e);

    }

})();";
    }

    /// <summary>
    /// Clicks at a "x,y" string of two integers, the format produced by BuildEditorRectScript. It
    /// sends move, press and release through Input.dispatchMouseEvent, with 100 ms gaps. "640,300"
    /// clicks at (640, 300). "640.5,300" or a missing comma returns false without sending anything.
    /// Errors return false and cancellation is rethrown.
    /// </summary>
    private async Task<bool> CdpClickAtAsync(
        string coords,
        PauseController? pauseController = null,
        CancellationToken cancellationToken = default)
    {
        var webView = _session.CurrentWebView;

        if (webView?.CoreWebView2 is null)
            return false;

        try
        {
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            // Split on a comma yields exactly two parts only for a single "x,y" pair. Surrounding
            // spaces are accepted by int.TryParse.
            var parts = coords.Split(',');

            if (parts.Length != 2)
                return false;

            if (!int.TryParse(parts[0], out var x))
                return false;

            if (!int.TryParse(parts[1], out var y))
                return false;

            var moved =
$@"{{
                    ""type"": ""mouseMoved"",
                    ""x"": {x},
                    ""y"": {y},
                    ""buttons"": 0
                }}";

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                moved);

            // A pause is honored between the move and the press, but not between the press and the
            // release.
            await Task.Delay(100, cancellationToken);
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            var pressed =
$@"{{
                    ""type"": ""mousePressed"",
                    ""x"": {x},
                    ""y"": {y},
                    ""button"": ""left"",
                    ""buttons"": 1,
                    ""clickCount"": 1
                }}";

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                pressed);

            await Task.Delay(100, cancellationToken);

            var released =
$@"{{
                    ""type"": ""mouseReleased"",
                    ""x"": {x},
                    ""y"": {y},
                    ""button"": ""left"",
                    ""buttons"": 0,
                    ""clickCount"": 1
                }}";

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                released);

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Inserts the whole post into the editor and reports whether text landed. First a script finds
    /// the editor, marks it with data-eg-publisher-editor for the later scripts, and returns a
    /// point 20 px inside its first paragraph. Mouse events at that point place the caret.
    /// Input.insertText then inserts the full string in one call instead of key by key. It returns
    /// true only when the editor then reads back a length above zero. Blank text, a missing browser
    /// or any error return false, and cancellation is rethrown.
    /// </summary>
    private async Task<bool> CdpTypeAsync(
        string text,
        PauseController? pauseController = null,
        CancellationToken cancellationToken = default)
    {
        var webView = _session.CurrentWebView;

        if (webView?.CoreWebView2 is null)
            return false;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        try
        {
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            // The editor is matched first by its lexical attributes, then by an Arabic
            // placeholder. It must be at least 50x20 and contain a paragraph with non-zero size.
            // The point is taken after scrolling the editor to center, so it matches the viewport
            // the mouse events use. Example: paragraph left 100, top 200, height 24 gives
            // "OK|120|212".
            const string script = @"(function () {

    var editor =
        document.querySelector(
            '[data-lexical-editor=""true""][contenteditable=""true""][role=""textbox""]'
        );

    if (!editor)
    {
        editor =
            document.querySelector(
                '[contenteditable=""true""][role=""textbox""][aria-placeholder=""اكتب شيئًا...""]'
            );
    }

    if (!editor)
        return 'FAIL|NO_EDITOR';

    var editorRect =
        editor.getBoundingClientRect();

    if (
        editorRect.width < 50 ||
        editorRect.height < 20
    )
    {
        return 'FAIL|EDITOR_NOT_VISIBLE';
    }

    var paragraph =
        editor.querySelector('p');

    if (!paragraph)
        return 'FAIL|NO_PARAGRAPH';

    var pRect =
        paragraph.getBoundingClientRect();

    if (
        pRect.width <= 0 ||
        pRect.height <= 0
    )
    {
        return 'FAIL|PARAGRAPH_NOT_VISIBLE';
    }

    editor.setAttribute(
        'data-eg-publisher-editor',
        'true'
    );

    try
    {
        editor.scrollIntoView({
            block: 'center',
            inline: 'center',
            behavior: 'instant'
        });
    }
    catch (e)
    {
    }

    pRect =
        paragraph.getBoundingClientRect();

    var x =
        Math.round(
            pRect.left + 20
        );

    var y =
        Math.round(
            pRect.top +
            (pRect.height / 2)
        );

    return (
        'OK|' +
        x +
        '|' +
        y
    );

})();";

            var clickResult =
                await _session.ExecuteScriptAsync(script);

            clickResult = clickResult?.Trim().Trim('"');

            DebugLog("FACEBOOK EDITOR/P: " + clickResult);

            if (string.IsNullOrWhiteSpace(clickResult) ||
                !clickResult.StartsWith("OK|"))
            {
                return false;
            }

            // Fewer than three pipe parts means no usable coordinates. Invariant culture keeps the
            // decimal point parse independent of the machine's regional settings.
            var parts =
                clickResult.Split('|');

            if (parts.Length < 3)
            {
                return false;
            }

            if (!double.TryParse(
                    parts[1],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var x))
            {
                return false;
            }

            if (!double.TryParse(
                    parts[2],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var y))
            {
                return false;
            }

            DebugLog(
                $"FACEBOOK P CLICK: X={x} Y={y}");

            await WaitForTaskControlAsync(pauseController, cancellationToken);
            await Task.Delay(300, cancellationToken);

            DebugLog(
                "Sending MouseUp...");

            // A release is sent before the press-and-release pair, all at the same point, with 80
            // ms between press and release.
            var mouseUp = JsonSerializer.Serialize(new
            {
                type = "mouseReleased",
                x = x,
                y = y,
                button = "left",
                buttons = 0,
                clickCount = 1
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                mouseUp);

            DebugLog(
                "MouseUp completed.");

            await WaitForTaskControlAsync(pauseController, cancellationToken);

            var mouseDown = JsonSerializer.Serialize(new
            {
                type = "mousePressed",
                x = x,
                y = y,
                button = "left",
                buttons = 1,
                clickCount = 1
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                mouseDown);

            await Task.Delay(80, cancellationToken);

            var mouseUpAfterDown = JsonSerializer.Serialize(new
            {
                type = "mouseReleased",
                x = x,
                y = y,
                button = "left",
                buttons = 0,
                clickCount = 1
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                mouseUpAfterDown);

            DebugLog("FACEBOOK P CLICK: DONE");

            // Gives the editor half a second to take focus before the presence check and the
            // insert.
            await DelayWithTaskControlAsync(
                500,
                pauseController,
                cancellationToken);

            // Checks only that the marked or lexical editor still exists in the document, not
            // which element currently has focus.
            const string focusCheckScript = @"(function () {

    var editor =
        document.querySelector(
            '[data-eg-publisher-editor=""true""]'
        );

    if (!editor)
    {
        editor =
            document.querySelector(
                '[data-lexical-editor=""true""][contenteditable=""true""][role=""textbox""]'
            );
    }

    if (!editor)
        return 'FAIL';

    return 'OK';

})();";

            var focusCheck =
                (await _session
                    .ExecuteScriptAsync(focusCheckScript))
                    ?.Trim()
                    .Trim('"');

            if (focusCheck == null ||
                !focusCheck.StartsWith("OK"))
            {
                return false;
            }

            await WaitForTaskControlAsync(pauseController, cancellationToken);

            var insertPayload = JsonSerializer.Serialize(new
            {
                text = text
            });

            await WaitForTaskControlAsync(pauseController, cancellationToken);

            // The text goes wherever the caret is after the clicks, which is why the paragraph
            // click must come first.
            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.insertText",
                insertPayload);

            DebugLog(
                "FACEBOOK INPUT.INSERTTEXT: DONE");

            await DelayWithTaskControlAsync(
                1200,
                pauseController,
                cancellationToken);

            // Returns "LEN:n|TEXT|content". The trimmed editor text is included so the log line
            // below shows what was actually inserted.
            const string lengthScript = @"(function () {

    var editor =
        document.querySelector(
            '[data-eg-publisher-editor=""true""]'
        );

    if (!editor)
    {
        editor =
            document.querySelector(
                '[data-lexical-editor=""true""][contenteditable=""true""][role=""textbox""]'
            );
    }

    if (!editor)
        return 'LEN:0';

    var value =
        (
            editor.innerText ||
            editor.textContent ||
            ''
        ).trim();

    return (
        'LEN:' +
        value.length +
        '|TEXT|' +
        value
    );

})();";

            var lengthResult =
                await _session.ExecuteScriptAsync(lengthScript);

            lengthResult =
                lengthResult?.Trim().Trim('"');

            DebugLog(
                "FACEBOOK AFTER TYPE: " + lengthResult);

            if (!string.IsNullOrWhiteSpace(lengthResult) &&
                lengthResult.StartsWith("LEN:"))
            {
                // The first pipe ends the number, so pipes inside the text do not matter. Example:
                // "LEN:12|TEXT|a|b" has pipeIndex 6, so Substring(4, 2) is "12". "LEN:0" has no
                // pipe, so the rest of the string after "LEN:" is parsed.
                var pipeIndex = lengthResult.IndexOf('|');

                string lengthPart;

                if (pipeIndex > 4)
                {
                    lengthPart =
                        lengthResult.Substring(4, pipeIndex - 4);
                }
                else
                {
                    lengthPart =
                        lengthResult.Substring(4);
                }

                if (int.TryParse(lengthPart, out var length) &&
                    length > 0)
                {
                    DebugLog(
                        "FACEBOOK TEXT SUCCESS: " +
                        length);

                    return true;
                }
            }

            DebugLog(
                "FACEBOOK TEXT FAILED");

            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            DebugLog(
                "CdpTypeAsync ERROR: " +
                ex);

            return false;
        }
    }

    /// <summary>
    /// Finds the publish control and clicks it with real mouse events at its center. A locate
    /// script returns coordinates, a hit test logs what sits under that point, then move, press and
    /// release are sent. It returns false on any failure (logged in full) and rethrows
    /// cancellation, which PublishAsync turns into an error.
    /// </summary>
    private async Task<bool> ClickPublishButtonAsync(
        PauseController? pauseController = null,
        CancellationToken cancellationToken = default)
    {
        var webView = _session.CurrentWebView;

        DebugLog("========================================");
        DebugLog("بدأ ClickPublishButtonAsync");

        if (webView?.CoreWebView2 is null)
        {
            DebugLog("ERROR: CoreWebView2 = NULL");
            return false;
        }

        try
        {
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            DebugLog("جاري البحث عن زر نشر...");

            // Takes the first visible span whose trimmed text is exactly "نشر" or "Post" and
            // climbs four parent levels to the outer container, which must be visible. Inside it,
            // a visible child marked data-visualcompletion="ignore" is preferred as the click
            // target. After scrolling the target to center, it returns "OK|x|y" followed by size
            // and hit-test details for the log. Any change in that nesting depth makes the climb
            // stop at a different element.
            const string locateScript = @"(function () {

    function visible(el) {

        if (!el)
            return false;

        var rect =
            el.getBoundingClientRect();

        var style =
            window.getComputedStyle(el);

        return (
            rect.width > 0 &&
            rect.height > 0 &&
            style.display !== 'none' &&
            style.visibility !== 'hidden' &&
            style.opacity !== '0'
        );
    }

    var publishText = null;

    var spans =
        document.querySelectorAll('span');

    for (
        var i = 0;
        i < spans.length;
        i++
    ) {

        var span =
            spans[i];

        var text =
            (span.textContent || '').trim();

        if (
            (text === 'نشر' ||
             text === 'Post') &&
            visible(span)
        ) {
            publishText = span;
            break;
        }
    }

    if (!publishText)
        return 'FAIL|PUBLISH_TEXT_NOT_FOUND';

    var textParent =
        publishText.parentElement;

    if (!textParent)
        return 'FAIL|NO_TEXT_PARENT';

    var innerParent =
        textParent.parentElement;

    if (!innerParent)
        return 'FAIL|NO_INNER_PARENT';

    var htmlDiv =
        innerParent.parentElement;

    if (!htmlDiv)
        return 'FAIL|NO_HTML_DIV';

    var outer =
        htmlDiv.parentElement;

    if (!outer)
        return 'FAIL|NO_OUTER';

    if (!visible(outer))
        return 'FAIL|OUTER_NOT_VISIBLE';

    var target = outer;

    var children =
        outer.children;

    for (
        var c = 0;
        c < children.length;
        c++
    ) {

        var child =
            children[c];

        if (
            child.getAttribute(
                'data-visualcompletion'
            ) === 'ignore' &&
            visible(child)
        ) {
            target = child;
            break;
        }
    }

    try {

        target.scrollIntoView({
            block: 'center',
            inline: 'center',
            behavior: 'instant'
        });

    }
    catch (e) {
    }

    var rect =
        target.getBoundingClientRect();

    if (
        rect.width <= 0 ||
        rect.height <= 0
    )
        return 'FAIL|TARGET_NOT_VISIBLE';

    var x =
        Math.round(
            rect.left +
            (rect.width / 2)
        );

    var y =
        Math.round(
            rect.top +
            (rect.height / 2)
        );

    var hit =
        document.elementFromPoint(
            x,
            y
        );

    var hitTag =
        hit
            ? hit.tagName
            : 'NULL';

    var hitText =
        hit
            ? (hit.textContent || '').trim()
            : '';

    var hitClass =
        hit
            ? String(
                hit.className || '')
            : '';

    return (
        'OK|' +
        x +
        '|' +
        y +
        '|WIDTH=' +
        Math.round(rect.width) +
        '|HEIGHT=' +
        Math.round(rect.height) +
        '|HIT=' +
        hitTag +
        '|TEXT=' +
        hitText.substring(0, 80) +
        '|CLASS=' +
        hitClass.substring(0, 120)
    );

})();";

            var posResult =
                await _session.ExecuteScriptAsync(locateScript);

            posResult =
                posResult?.Trim().Trim('"');

            DebugLog(
                "Publish Search Result: " + posResult);

            if (string.IsNullOrWhiteSpace(posResult) ||
                !posResult.StartsWith("OK|"))
            {
                DebugLog(
                    "ERROR: Publish button was not found. Result=" + posResult);

                return false;
            }

            // Only parts 1 and 2 are used. The trailing diagnostic fields can hold any text,
            // including more pipes, without affecting the parse.
            var parts =
                posResult.Split('|');

            if (parts.Length < 3)
            {
                DebugLog(
                    "ERROR: Invalid publish coordinates.");

                return false;
            }

            if (!double.TryParse(
                    parts[1],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var x))
            {
                DebugLog(
                    "ERROR: Invalid X=" + parts[1]);

                return false;
            }

            if (!double.TryParse(
                    parts[2],
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var y))
            {
                DebugLog(
                    "ERROR: Invalid Y=" + parts[2]);

                return false;
            }

            DebugLog(
                $"Publish button coordinates: X={x}, Y={y}");

            await WaitForTaskControlAsync(pauseController, cancellationToken);
            await Task.Delay(300, cancellationToken);

            // Lists the element at the click point with up to eight ancestors, as tag and class.
            // The result is only logged and never decides whether the click is sent.
            const string hitScriptTemplate = @"(function () {

    var el =
        document.elementFromPoint(
            __X__,
            __Y__
        );

    if (!el)
        return 'FAIL|NO_ELEMENT';

    var text =
        (el.textContent || '').trim();

    var chain = [];

    var current = el;

    for (
        var i = 0;
        i < 8 && current;
        i++
    ) {

        chain.push(
            current.tagName +
            '.' +
            String(
                current.className || ''
            ).substring(0, 100)
        );

        current =
            current.parentElement;
    }

    return (
        'OK' +
        '|TAG=' +
        el.tagName +
        '|TEXT=' +
        text.substring(0, 80) +
        '|CHAIN=' +
        chain.join(
            ' <- '
        )
    );

})();";

            // Coordinates are formatted with invariant culture so the injected JavaScript always
            // gets a dot decimal separator. A comma separator from a regional format would change
            // the argument list of elementFromPoint.
            var hitScript =
                hitScriptTemplate
                    .Replace(
                        "__X__",
                        x.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture))
                    .Replace(
                        "__Y__",
                        y.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture));

            var hitResult =
                await _session.ExecuteScriptAsync(hitScript);

            hitResult =
                hitResult?.Trim().Trim('"');

            DebugLog(
                "Publish Hit Test: " + hitResult);

            await WaitForTaskControlAsync(pauseController, cancellationToken);

            DebugLog(
                "Sending Publish MouseMove...");

            var moved = JsonSerializer.Serialize(new
            {
                type = "mouseMoved",
                x = x,
                y = y,
                button = "none",
                buttons = 0
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                moved);

            DebugLog(
                "Publish MouseMove completed.");

            await Task.Delay(150, cancellationToken);
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            DebugLog(
                "Sending Publish MouseDown...");

            var pressed = JsonSerializer.Serialize(new
            {
                type = "mousePressed",
                x = x,
                y = y,
                button = "left",
                buttons = 1,
                clickCount = 1
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                pressed);

            DebugLog(
                "Publish MouseDown completed.");

            await Task.Delay(120, cancellationToken);
            await WaitForTaskControlAsync(pauseController, cancellationToken);

            DebugLog(
                "Sending Publish MouseUp...");

            var released = JsonSerializer.Serialize(new
            {
                type = "mouseReleased",
                x = x,
                y = y,
                button = "left",
                buttons = 0,
                clickCount = 1
            });

            await webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                released);

            DebugLog(
                "Publish MouseUp completed.");

            // Waits 1.5 s after the release before reporting success. PublishAsync then waits
            // another four seconds.
            await DelayWithTaskControlAsync(
                1500,
                pauseController,
                cancellationToken);

            DebugLog(
                "Publish button click completed successfully.");

            DebugLog("========================================");

            return true;
        }
        catch (OperationCanceledException)
        {
            DebugLog(
                "ClickPublishButtonAsync cancelled.");

            throw;
        }
        catch (Exception ex)
        {
            DebugLog("========== PUBLISH ERROR ==========");

            DebugLog(
                "Exception Type: " +
                ex.GetType().FullName);

            DebugLog(
                "Message: " +
                ex.Message);

            DebugLog(
                "StackTrace: " +
                (ex.StackTrace ?? "NULL"));

            if (ex.InnerException is not null)
            {
                DebugLog(
                    "Inner Exception Type: " +
                    ex.InnerException.GetType().FullName);

                DebugLog(
                    "Inner Exception: " +
                    ex.InnerException.Message);

                DebugLog(
                    "Inner StackTrace: " +
                    (ex.InnerException.StackTrace ?? "NULL"));
            }

            DebugLog("==================================");

            return false;
        }
    }

    /// <summary>
    /// Produces a page script that picks the most likely composer editor and returns its click
    /// point as "x,y". It scans contenteditable elements that are at least 100x40, shown and inside
    /// the viewport. Scores add 1000 inside a dialog, 300 each when the grandparent's text contains
    /// "نشر" or "post", 100 for width over 300 and 50 for height over 50; on ties the earlier
    /// element wins. If none qualifies, it falls back to the first visible dialog textbox at least
    /// 200 px wide. The winner is marked data-eg-publisher-editor. The y offset is capped at 80 px:
    /// left 200, width 400, top 100, height 300 gives "400,180".
    /// </summary>
    private static string BuildEditorRectScript()
    {
        return @"(function() {

    function visible(el) {

        if (!el)
            return false;

        var r =
            el.getBoundingClientRect();

        if (
            r.width < 100 ||
            r.height < 40
        )
            return false;

        var s =
            window.getComputedStyle(el);

        if (s.display === 'none')
            return false;

        if (s.visibility === 'hidden')
            return false;

        if (s.opacity === '0')
            return false;

        if (
            r.bottom < 0 ||
            r.right < 0 ||
            r.top > window.innerHeight ||
            r.left > window.innerWidth
        )
            return false;

        return true;
    }

    var editors =
        document.querySelectorAll(
            '[contenteditable=""true""], ' +
            '[contenteditable=""plaintext-only""]'
        );

    var best = null;
    var bestScore = -999999;

    for (
        var i = 0;
        i < editors.length;
        i++
    ) {

        var el =
            editors[i];

        if (!visible(el))
            continue;

        var r =
            el.getBoundingClientRect();

        var score = 0;

        if (el.closest('[role=""dialog""]'))
            score += 1000;

        var parentText =
            (
                el.parentElement
                    ?.parentElement
                    ?.innerText || ''
            ).toLowerCase();

        if (
            parentText.indexOf(
                'نشر'
            ) !== -1
        )
            score += 300;

        if (
            parentText.indexOf(
                'post'
            ) !== -1
        )
            score += 300;

        if (r.width > 300)
            score += 100;

        if (r.height > 50)
            score += 50;

        if (score > bestScore) {

            bestScore = score;
            best = el;

        }
    }

    if (!best) {

        var boxes =
            document.querySelectorAll(
                '[role=""dialog""] [role=""textbox""]'
            );

        for (
            var j = 0;
            j < boxes.length;
            j++
        ) {

            var box =
                boxes[j];

            if (!visible(box))
                continue;

            var br =
                box.getBoundingClientRect();

            if (br.width < 200)
                continue;

            best = box;
            break;
        }
    }

    if (!best)
        return 'FAIL';

    var rect =
        best.getBoundingClientRect();

    try {

        best.setAttribute(
            'data-eg-publisher-editor',
            'true'
        );

    }
    catch(e) {}

    return (
        Math.round(
            rect.left +
            rect.width / 2
        ) +
        ',' +
        Math.round(
            rect.top +
            Math.min(
                rect.height / 2,
                80
            )
        )
    );

})();";
    }

    /// <summary>
    /// Produces a page script that finds the editor by one of three selectors, scrolls it into view
    /// and focuses it. It collapses the selection to the end of its content, so new text follows
    /// anything already there, and marks the editor for the other scripts. It returns "OK" or
    /// "FAIL|reason"; the scroll, focus and selection steps are not in a try, so an error there
    /// ends the script without a result string.
    /// </summary>
    private static string BuildFocusEditorScript()
    {
        return @"(() => {

    const editor =
        document.querySelector(
            '[data-lexical-editor=""true""][contenteditable=""true""][role=""textbox""]'
        ) ||
        document.querySelector(
            '[contenteditable=""true""][role=""textbox""][aria-placeholder=""اكتب شيئًا...""]'
        ) ||
        document.querySelector(
            '[contenteditable=""true""][role=""textbox""][aria-placeholder=""إنشاء منشور عام...""]'
        );

    if (!editor)
        return 'FAIL|EDITOR_NOT_FOUND';

    const rect =
        editor.getBoundingClientRect();

    if (
        rect.width < 50 ||
        rect.height < 20
    )
    {
        return 'FAIL|EDITOR_NOT_VISIBLE';
    }

    editor.scrollIntoView({
        block: 'center',
        inline: 'center'
    });

    editor.focus();

    const range =
        document.createRange();

    range.selectNodeContents(editor);
    range.collapse(false);

    const selection =
        window.getSelection();

    selection.removeAllRanges();
    selection.addRange(range);

    editor.setAttribute(
        'data-eg-publisher-editor',
        'true'
    );

    return 'OK';

})();";
    }

    /// <summary>
    /// Produces a page script that reads the trimmed text length of the marked editor, falling back
    /// to the lexical editor. It returns "LEN:n", and "LEN:0" when no editor exists, so
    /// PublishAsync treats a missing editor the same as an empty one.
    /// </summary>
    private static string BuildCheckLengthScript()
    {
        return @"(function () {

    var editor =
        document.querySelector(
            '[data-eg-publisher-editor=""true""]'
        );

    if (!editor) {

        editor =
            document.querySelector(
                '[data-lexical-editor=""true""][contenteditable=""true""][role=""textbox""]'
            );
    }

    if (!editor)
        return 'LEN:0';

    var value =
        (
            editor.innerText ||
            editor.textContent ||
            ''
        ).trim();

    return 'LEN:' +
        value.length;

})();";
    }

    /// <summary>
    /// Produces a page script that clicks publish with synthetic events instead of DevTools input.
    /// realClick dispatches pointerdown, mousedown, pointerup, mouseup and click in that order, all
    /// bubbling. The first pass looks only at spans with a fixed class list and exact text "نشر" or
    /// "Post". It skips those inside an aria-disabled button and clicks both the span and its
    /// button. The fallback clicks the first enabled button whose aria-label or text is exactly one
    /// of those words. It returns "OK" or "FAIL".
    /// </summary>
    private static string BuildClickPostScript()
    {
        return @"(function() {

    function realClick(el) {

        var evts = [
            'pointerdown',
            'mousedown',
            'pointerup',
            'mouseup',
            'click'
        ];

        for (
            var i = 0;
            i < evts.length;
            i++
        ) {

            var E =
                evts[i];

            var ev;

            if (
                E.indexOf('pointer') === 0
            ) {

                ev =
                    new PointerEvent(
                        E,
                        {
                            bubbles: true,
                            cancelable: true,
                            view: window
                        }
                    );

            }
            else {

                ev =
                    new MouseEvent(
                        E,
                        {
                            bubbles: true,
                            cancelable: true,
                            view: window
                        }
                    );
            }

            el.dispatchEvent(ev);
        }
    }

    var spans =
        document.querySelectorAll(
            'span.x1lliihq.x6ikm8r.x10wlt62.x1n2onr6.xlyipyv.xuxw1ft'
        );

    for (
        var i = 0;
        i < spans.length;
        i++
    ) {

        var t =
            (
                spans[i].textContent ||
                ''
            ).trim();

        if (
            t === 'نشر' ||
            t === 'Post'
        ) {

            var btn =
                spans[i].closest(
                    '[role=""button""], button'
                );

            if (
                btn &&
                btn.getAttribute(
                    'aria-disabled'
                ) === 'true'
            )
                continue;

            realClick(
                spans[i]
            );

            if (
                btn &&
                btn !== spans[i]
            )
                realClick(btn);

            return 'OK';
        }
    }

    var buttons =
        document.querySelectorAll(
            '[role=""button""], button'
        );

    for (
        var i = 0;
        i < buttons.length;
        i++
    ) {

        var b =
            buttons[i];

        if (
            b.getAttribute(
                'aria-disabled'
            ) === 'true'
        )
            continue;

        if (b.disabled)
            continue;

        var label =
            (
                b.getAttribute(
                    'aria-label'
                ) || ''
            ).trim();

        var text =
            (
                b.textContent ||
                ''
            ).trim();

        if (
            label === 'Post' ||
            label === 'نشر' ||
            text === 'Post' ||
            text === 'نشر'
        ) {

            b.click();

            return 'OK';
        }
    }

    return 'FAIL';

})();";
    }

    /// <summary>
    /// Produces a page script that clicks the first button whose lowercased aria-label contains a
    /// photo or video term (English or Arabic), or whose text contains the combined photo/video
    /// label. It returns "OK" or "FAIL". The match is by substring, so any earlier button whose
    /// label merely contains one of these words is clicked instead.
    /// </summary>
    private static string BuildClickPhotoButtonScript()
    {
        return @"(function() {

    var buttons =
        document.querySelectorAll(
            '[role=""button""], button'
        );

    for (
        var i = 0;
        i < buttons.length;
        i++
    ) {

        var label =
            (
                buttons[i]
                    .getAttribute(
                        'aria-label'
                    ) || ''
            ).toLowerCase();

        var text =
            (
                buttons[i].textContent ||
                ''
            ).toLowerCase();

        if (
            label.indexOf(
                'photo'
            ) !== -1 ||

            label.indexOf(
                'صورة'
            ) !== -1 ||

            label.indexOf(
                'video'
            ) !== -1 ||

            label.indexOf(
                'فيديو'
            ) !== -1 ||

            text.indexOf(
                'photo/video'
            ) !== -1 ||

            text.indexOf(
                'صورة/فيديو'
            ) !== -1
        ) {

            buttons[i].click();

            return 'OK';
        }
    }

    return 'FAIL';

})();";
    }
}
