/*
 * Runs a polling loop that fetches due jobs from the remote queue through ApiClient, claims each
 * one, chooses a stored account for it, prepares that account's browser session on the WPF
 * dispatcher, downloads any attached image to a temp file, publishes, and reports the outcome with
 * SendQueueResultAsync. Start runs WorkerLoopAsync on the thread pool, StopAsync cancels and
 * awaits it, and RunOnceAsync runs one pass without a token. Every stage calls
 * WaitForTaskControlAsync on one shared PauseController, which is also handed to the publisher. A
 * one-slot semaphore keeps job handling to one job at a time.
 */
using FenbeRo.Core.Remote;
using FenbeRo.Core.Tasks;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FenbeRo.Core.Publishing
{
    /// <summary>
    /// Owns the token source, the semaphore and the publisher it builds; the injected services are
    /// held but never disposed here.
    /// </summary>
    public sealed class VpsPublishWorker : IDisposable
    {
        private readonly ApiClient _apiClient;
        private readonly FacebookAccountStorageService _accountStorage;
        private readonly FacebookSessionService _session;
        private readonly FacebookPublisherService _publisher;
        /// <summary>
        /// Optional hook that replaces the built-in dispatcher path in OpenAccountAsync; either way
        /// the outcome is judged afterwards from _session.CurrentAccount and _session.IsReady, so
        /// the hook has to leave the shared session on the given account.
        /// </summary>
        private readonly Func<FacebookAccount, Task>? _ensureAccountReadyAsync;
        /// <summary>
        /// Set together by Start and cleared together by StopAsync; _running is the only guard
        /// against a second Start.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _workerTask;
        private bool _running;
        /// <summary>
        /// Shared by the loop, manual passes and the publisher, so one Pause call affects all of
        /// them at their next check.
        /// </summary>
        private readonly PauseController _pauseController = new();
        /// <summary>
        /// Initial and maximum count of 1, so only one job is between claim and result at a time,
        /// even when RunOnceAsync runs beside the loop.
        /// </summary>
        private readonly SemaphoreSlim _jobLock = new(1, 1);
        public bool IsPaused => _pauseController.IsPaused;

        /// <summary>
        /// Raised on whatever thread runs the step, often a thread-pool thread, so handlers that
        /// touch the UI must marshal themselves.
        /// </summary>
        public event Action<string>? StatusChanged;

        public VpsPublishWorker(
            ApiClient apiClient,
            FacebookAccountStorageService accountStorage,
            FacebookSessionService session,
            Func<FacebookAccount, Task>? ensureAccountReadyAsync = null)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _accountStorage = accountStorage ?? throw new ArgumentNullException(nameof(accountStorage));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // Built over the same session object, so the publisher posts with whichever account
            // OpenAccountAsync has opened.
            _publisher = new FacebookPublisherService(_session);
            _ensureAccountReadyAsync = ensureAccountReadyAsync;
        }

        public bool IsRunning => _running;

        public void Start()
        {
            // A second Start while running does nothing; after StopAsync a new Start creates a
            // fresh token source.
            if (_running)
                return;

            _running = true;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _workerTask = Task.Run(() => WorkerLoopAsync(token));

            Status("🚀 VPS Publish Worker بدأ.");
        }

        /// <summary>
        /// Runs one queue pass on demand with CancellationToken.None, so only the pause controller
        /// can hold it; without a login it reports and returns before touching the queue.
        /// </summary>
        public async Task RunOnceAsync()
        {
            if (!ClientSession.IsLoggedIn)
            {
                Status("⏳ Worker يحتاج تسجيل الدخول أولاً.");
                return;
            }

            try
            {
                await WaitForTaskControlAsync(CancellationToken.None);
                await ProcessQueueAsync(CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                Status("⏹ تم إلغاء الفحص اليدوي للـQueue.");
            }
            catch (Exception ex)
            {
                Status("❌ خطأ أثناء الفحص اليدوي للـQueue: " + ex.Message);
            }
        }

        /// <summary>
        /// Steps already running are not interrupted; the pause is seen at the next
        /// WaitForTaskControlAsync or inside the publisher, which receives the same controller.
        /// </summary>
        public void Pause()
        {
            try
            {
                _pauseController.Pause();
                Status("⏸ تم إيقاف VPS Publish Worker مؤقتًا.");
            }
            catch (Exception ex)
            {
                Status("❌ فشل إيقاف Worker مؤقتًا: " + ex.Message);
            }
        }

        public void Resume()
        {
            try
            {
                _pauseController.Resume();
                Status("▶ تم استئناف VPS Publish Worker.");
            }
            catch (Exception ex)
            {
                Status("❌ فشل استئناف Worker: " + ex.Message);
            }
        }

        public async Task StopAsync()
        {
            if (!_running)
                return;

            // Cleared before cancelling, so a Start call made while this method awaits the old
            // loop can begin a second loop; this call then leaves that loop's token source and
            // task alone.
            _running = false;
            var cts = _cts;
            var workerTask = _workerTask;

            try
            {
                cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                // Called after Cancel so a loop held at a pause point is released and reaches a
                // cancellation check; a stopped worker is therefore also left unpaused.
                _pauseController.Resume();
            }
            catch
            {
            }

            try
            {
                // StopAsync returns only after the current step ends; any exception from the loop
                // task, including its cancellation, is discarded.
                if (workerTask != null)
                    await workerTask;
            }
            catch
            {
            }

            if (_cts == cts)
            {
                _workerTask = null;
                _cts = null;
            }

            // Disposed only after the loop task has completed, so the loop no longer reads its
            // token.
            cts?.Dispose();

            Status("⏹ تم إيقاف VPS Publish Worker.");
        }

        /// <summary>
        /// Each iteration is one queue pass; the pass sleeps 3 or 5 seconds when it has nothing to
        /// do, so the loop does not spin. A cancellation raised inside a step ends the loop through
        /// the break; if it hits the delay in the error branch, the exception leaves the method and
        /// the task ends cancelled, which StopAsync swallows.
        /// </summary>
        private async Task WorkerLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await WaitForTaskControlAsync(cancellationToken);

                    // Login is checked on every pass and polled every 5 seconds while it is
                    // missing.
                    if (!ClientSession.IsLoggedIn)
                    {
                        Status("⏳ Worker ينتظر تسجيل الدخول...");
                        await DelayAsync(5000, cancellationToken);
                        continue;
                    }

                    await ProcessQueueAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Status("❌ Worker Error: " + ex.Message);
                    await DelayAsync(5000, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Checks the token both before and after the pause wait, so a stop issued while paused is
        /// raised as soon as the wait returns instead of letting the next step start.
        /// </summary>
        private async Task WaitForTaskControlAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _pauseController.WaitIfPausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Requests the queue with argument 1 and treats no response, an unsuccessful response and
        /// zero jobs alike: report, sleep, return, and let the caller loop again. Jobs run in
        /// order, one at a time, and a failing job is logged inside ProcessJobAsync without
        /// stopping later ones.
        /// </summary>
        private async Task ProcessQueueAsync(CancellationToken cancellationToken)
        {
            await WaitForTaskControlAsync(cancellationToken);
            Status("📡 جاري الاتصال بـ Queue...");

            try
            {
                var queue = await _apiClient.GetQueueAsync(1);
                await WaitForTaskControlAsync(cancellationToken);

                if (queue == null)
                {
                    Status("❌ Queue: لم تصل استجابة من السيرفر.");
                    await DelayAsync(3000, cancellationToken);
                    return;
                }

                if (!queue.Success)
                {
                    Status("❌ Queue Error: " + (queue.Error ?? "Unknown error"));
                    await DelayAsync(5000, cancellationToken);
                    return;
                }

                // Jobs may be null even on success; null counts as zero, so the foreach below only
                // runs over a non-null, non-empty list.
                var jobsCount = queue.Jobs?.Count ?? 0;

                if (jobsCount == 0)
                {
                    // The server time is appended only when it is not blank, otherwise nothing is
                    // added.
                    var serverTime = string.IsNullOrWhiteSpace(queue.ServerTime)
                        ? ""
                        : " | Server: " + queue.ServerTime;

                    Status("✅ Queue متصلة | لا توجد Jobs مستحقة الآن" + serverTime);

                    await DelayAsync(3000, cancellationToken);
                    return;
                }

                Status($"✅ Queue متصلة | Jobs: {jobsCount}");

                foreach (var queueItem in queue.Jobs)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WaitForTaskControlAsync(cancellationToken);

                    Status(
                        $"📦 تم العثور على Job #{queueItem.QueueId} | " +
                        $"Group: {queueItem.GroupName ?? queueItem.GroupId ?? "-"}");

                    await ProcessJobAsync(queueItem, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the worker loop can exit; any other error is
                // reported and followed by a 5 second sleep.
                throw;
            }
            catch (Exception ex)
            {
                Status("❌ خطأ أثناء قراءة Queue: " + ex.Message);
                await DelayAsync(5000, cancellationToken);
            }
        }

        /// <summary>
        /// Claims the job first and validates it afterwards, so each failure after a successful
        /// claim is sent back through SendFailedAsync, while claim failures are only logged
        /// locally. Other exceptions are logged without a result being sent, and the semaphore is
        /// released in the outer finally.
        /// </summary>
        private async Task ProcessJobAsync(
            ApiQueueJob queueItem,
            CancellationToken cancellationToken)
        {
            await WaitForTaskControlAsync(cancellationToken);
            // Taken before the try, so if cancellation interrupts this wait it throws before the
            // finally that would release a slot never acquired.
            await _jobLock.WaitAsync(cancellationToken);

            try
            {
                await WaitForTaskControlAsync(cancellationToken);

                var queueId = queueItem.QueueId;

                Status($"🔎 بدء معالجة Job #{queueId}...");

                await WaitForTaskControlAsync(cancellationToken);
                Status($"🔐 جاري حجز Job #{queueId}...");
                var claim = await _apiClient.ClaimQueueAsync(queueId);
                await WaitForTaskControlAsync(cancellationToken);

                if (claim == null)
                {
                    Status($"❌ فشل Claim للـJob #{queueId}");
                    return;
                }

                if (!claim.Success)
                {
                    Status($"⚠️ Job #{queueId}: " + (claim.Error ?? "تعذر عمل Claim."));
                    return;
                }

                if (claim.Job == null)
                {
                    Status($"❌ Job #{queueId}: Claim بدون بيانات.");
                    return;
                }

                // From here on the claim's job is used, not the queue item, so group, content,
                // image and account all come from the claim response.
                var job = claim.Job;

                Status(
                    $"✅ تم حجز Job #{queueId} | " +
                    $"Group: {job.GroupName ?? job.GroupId ?? "-"}");

                await WaitForTaskControlAsync(cancellationToken);

                // Trimming and turning null into empty makes the blank checks below also catch
                // whitespace-only values; an empty imageUrl simply means no image.
                var groupUrl = job.GroupUrl?.Trim() ?? "";
                var content = job.Content?.Trim() ?? "";
                var imageUrl = job.ImageUrl?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(groupUrl))
                {
                    await SendFailedAsync(queueId, "رابط الجروب فارغ.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(content))
                {
                    await SendFailedAsync(queueId, "محتوى المنشور فارغ.");
                    return;
                }

                await WaitForTaskControlAsync(cancellationToken);

                // A missing account id is allowed and falls back inside GetPublishingAccountAsync;
                // the failure text differs depending on whether an id was requested.
                var requestedAccountId = job.FacebookAccountId;
                var account = await GetPublishingAccountAsync(requestedAccountId);

                if (account == null)
                {
                    var accountMessage = requestedAccountId.HasValue
                        ? "حساب Facebook المرتبط بالـJob غير موجود محليًا. " +
                          $"Account ID: {requestedAccountId.Value}"
                        : "لا يوجد حساب Facebook صالح للنشر.";

                    await SendFailedAsync(queueId, accountMessage);
                    return;
                }

                Status($"👤 الحساب المحدد للنشر: {account.Name} " +
                       $"(ID: {account.Id})");

                await WaitForTaskControlAsync(cancellationToken);

                if (!await OpenAccountAsync(account, cancellationToken))
                {
                    await SendFailedAsync(
                        queueId,
                        "جلسة Facebook للحساب " + account.Name + " غير جاهزة.");

                    return;
                }

                await WaitForTaskControlAsync(cancellationToken);

                // Created before the try so the finally can delete whatever was downloaded,
                // whether publishing returns true, false or throws.
                var imagePaths = new List<string>();

                try
                {
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        // A failed download returns null, and the post then goes ahead without the
                        // image instead of failing the job.
                        var downloadedPath = await DownloadImageAsync(imageUrl, cancellationToken);

                        if (!string.IsNullOrWhiteSpace(downloadedPath))
                            imagePaths.Add(downloadedPath);
                    }

                    await WaitForTaskControlAsync(cancellationToken);

                    Status($"📢 جاري نشر Job #{queueId} على Facebook...");

                    var published = await PublishOnFacebookAsync(
                        groupUrl,
                        content,
                        imagePaths,
                        cancellationToken);

                    await WaitForTaskControlAsync(cancellationToken);

                    if (published)
                    {
                        Status($"✅ تم نشر Job #{queueId}.");

                        // The success payload carries the queue id plus the id and name of the
                        // account that posted.
                        await _apiClient.SendQueueResultAsync(
                            queueId,
                            true,
                            "تم نشر المنشور بنجاح.",
                            new
                            {
                                queue_id = queueId,
                                account_id = account.Id,
                                account_name = account.Name
                            });
                    }
                    else
                    {
                        Status($"⚠️ Facebook لم يؤكد نجاح Job #{queueId}.");

                        await SendFailedAsync(
                            queueId,
                            "Facebook لم يؤكد نجاح النشر.");
                    }
                }
                finally
                {
                    // Deletion errors are ignored so cleanup cannot replace the publish outcome
                    // with an exception.
                    foreach (var imagePath in imagePaths)
                    {
                        try
                        {
                            if (File.Exists(imagePath))
                                File.Delete(imagePath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Status("❌ Job Error: " + ex.Message);
            }
            finally
            {
                _jobLock.Release();
            }
        }

        /// <summary>
        /// Selection order: the active account whose Id equals the requested id, compared as text
        /// and ignoring case, else the active account marked current, else the first active one,
        /// else null. For example, a job asking for 42 while account "42" is inactive falls through
        /// to the current account rather than failing.
        /// </summary>
        private async Task<FacebookAccount?> GetPublishingAccountAsync(
            int? requestedAccountId)
        {
            var accounts = await _accountStorage.LoadAllAsync();

            if (requestedAccountId.HasValue)
            {
                // Stored ids are strings, so the number is compared through its ToString form; a
                // stored "042" does not match 42.
                var requestedId = requestedAccountId.Value.ToString();

                var requestedAccount = accounts.FirstOrDefault(
                    x =>
                        x.IsActive &&
                        string.Equals(
                            x.Id,
                            requestedId,
                            StringComparison.OrdinalIgnoreCase));

                if (requestedAccount != null)
                {
                    return requestedAccount;
                }
            }

            var currentAccount = accounts.FirstOrDefault(
                x => x.IsActive && x.IsCurrent);

            if (currentAccount != null)
            {
                return currentAccount;
            }

            return accounts.FirstOrDefault(
                x => x.IsActive);
        }

        /// <summary>
        /// Returns true only when, after preparation, the shared session reports an account with
        /// the same Id and IsReady is true; other exceptions become false with a status message.
        /// Only that final check counts, so a preparation step that changes nothing still passes if
        /// the session is already ready on the right account.
        /// </summary>
        private async Task<bool> OpenAccountAsync(
            FacebookAccount account,
            CancellationToken cancellationToken)
        {
            await WaitForTaskControlAsync(cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return false;

            Status("🌐 تجهيز Facebook للحساب: " + account.Name);

            try
            {
                await WaitForTaskControlAsync(cancellationToken);

                if (_ensureAccountReadyAsync != null)
                {
                    await _ensureAccountReadyAsync(account);
                }
                else
                {
                    // InvokeAsync with an async lambda yields a task of a task; awaiting twice
                    // waits for the whole lambda, including session initialisation, not just its
                    // first await. WebView creation and initialisation run on the UI thread, which
                    // owns the WPF control.
                    await await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        await WaitForTaskControlAsync(cancellationToken);
                        var webView = await _session.CreateWebViewAsync(account);
                        await WaitForTaskControlAsync(cancellationToken);
                        await _session.InitializeAsync(account);
                        webView.Visibility = Visibility.Visible;
                    });
                }

                await WaitForTaskControlAsync(cancellationToken);

                // Checked after preparation because the session is shared and may still point at
                // another account or none.
                if (_session.CurrentAccount == null)
                {
                    Status("❌ لم يتم فتح حساب Facebook: " + account.Name);
                    return false;
                }

                // Defensive safety: never publish from a Facebook session
                // that belongs to a different local account than the
                // account selected by the VPS job.
                if (!string.Equals(
                        _session.CurrentAccount.Id,
                        account.Id,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Status(
                        "❌ الحساب الحالي مختلف عن حساب الـJob: " +
                        _session.CurrentAccount.Name);

                    return false;
                }

                if (!_session.IsReady)
                {
                    Status("⏳ جلسة Facebook للحساب " + account.Name + " لم تصبح جاهزة بعد.");
                    return false;
                }

                Status("✅ Facebook جاهز للنشر: " + account.Name);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Status("❌ فشل تجهيز حساب Facebook " + account.Name + ": " + ex.Message);
                return false;
            }
        }

        private async Task<bool> PublishOnFacebookAsync(
            string groupUrl,
            string content,
            List<string> imagePaths,
            CancellationToken cancellationToken)
        {
            // Publishing also runs on the dispatcher; result is set inside the lambda and read
            // only after the double await has completed it. The link is always passed as an empty
            // string.
            await WaitForTaskControlAsync(cancellationToken);

            var result = false;

            await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await WaitForTaskControlAsync(cancellationToken);

                result = await _publisher.PublishAsync(
                    targetUrl: groupUrl,
                    text: content,
                    link: "",
                    imagePaths: imagePaths,
                    onStatus: message => Status(message),
                    pauseController: _pauseController,
                    cancellationToken: cancellationToken);
            });

            return result;
        }

        /// <summary>
        /// Loads the whole response into memory with a 60 second client timeout, then writes it
        /// under the temp folder FenbeRo/QueueImages with a random 32-character hex name. The
        /// extension comes from the URL path, ignoring the query string, when it is non-blank and
        /// at most 5 characters including the dot, otherwise .jpg: a path ending in /pic.png gives
        /// .png, /photo.jpeg gives .jpeg, /img gives .jpg.
        /// </summary>
        private async Task<string?> DownloadImageAsync(
            string url,
            CancellationToken cancellationToken)
        {
            await WaitForTaskControlAsync(cancellationToken);

            try
            {
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(60);

                var data = await http.GetByteArrayAsync(url, cancellationToken);
                await WaitForTaskControlAsync(cancellationToken);

                var extension = ".jpg";

                try
                {
                    // Any parse failure here is swallowed and keeps the .jpg default.
                    var uri = new Uri(url);
                    var ext = Path.GetExtension(uri.AbsolutePath);

                    if (!string.IsNullOrWhiteSpace(ext) && ext.Length <= 5)
                        extension = ext;
                }
                catch
                {
                }

                var folder = Path.Combine(
                    Path.GetTempPath(),
                    "FenbeRo",
                    "QueueImages");

                // Has no effect when the folder already exists, so it runs on every download.
                Directory.CreateDirectory(folder);

                var file = Path.Combine(
                    folder,
                    Guid.NewGuid().ToString("N") + extension);

                await File.WriteAllBytesAsync(file, data, cancellationToken);
                return file;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation is rethrown; any other exception, the client's timeout included,
                // becomes null so the job continues without an image.
                throw;
            }
            catch (Exception ex)
            {
                Status("⚠️ فشل تحميل الصورة: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs and reports failure with no payload; an exception from the report call reaches the
        /// general catch in ProcessJobAsync.
        /// </summary>
        private async Task SendFailedAsync(
            int queueId,
            string message)
        {
            Status($"❌ Job #{queueId}: {message}");

            await _apiClient.SendQueueResultAsync(
                queueId,
                false,
                message,
                null);
        }

        /// <summary>
        /// Throws a cancellation exception when the token fires, which is how a stop interrupts the
        /// sleeps in the queue pass.
        /// </summary>
        private static async Task DelayAsync(
            int milliseconds,
            CancellationToken cancellationToken)
        {
            await Task.Delay(milliseconds, cancellationToken);
        }

        /// <summary>
        /// Prefixes local time as HH:mm:ss, for example "[14:05:09] message", and swallows handler
        /// exceptions so a failing subscriber cannot break the worker.
        /// </summary>
        private void Status(string message)
        {
            try
            {
                StatusChanged?.Invoke($"[{DateTime.Now:HH:mm:ss}] {message}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels and unpauses like StopAsync but does not wait for the loop task before disposing
        /// the semaphore and token source.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                _pauseController.Resume();
            }
            catch
            {
            }

            _jobLock.Dispose();

            try
            {
                _cts?.Dispose();
            }
            catch
            {
            }
        }
    }
}
