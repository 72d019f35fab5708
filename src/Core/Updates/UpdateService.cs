/*
 * Checks a remote version policy and, when it reports a newer release, downloads and installs that
 * release through Velopack and restarts the application. CheckAndApplyAsync drives the sequence:
 * it reads the running version, then fetches and parses the JSON policy and compares versions. It
 * then creates the Velopack manager, checks the feed, downloads the package and applies it. At
 * each failure point the policy decides the outcome: an optional update just returns a result,
 * while a forced update or a version below the server's minimum goes to HandleForcedFailureAsync,
 * which warns the user and may shut the application down. Each outcome is reported as an
 * UpdateCheckResult, and one shared HttpClient serves every policy request until Dispose.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Velopack;

namespace FenbeRo.Core.Updates
{
    /// <summary>
    /// Application updater.
    ///
    /// Flow:
    /// 1. Read the remote version policy.
    /// 2. Compare it with the current application version.
    /// 3. If an update exists, show update information.
    /// 4. Use Velopack to check the update feed.
    /// 5. Download the update.
    /// 6. Apply the update and restart automatically.
    /// </summary>
    public sealed class UpdateService : IDisposable
    {
        // UPDATE_BASE_URL, when set, replaces the update host for both addresses.
        private static string UpdateBaseUrl => Environment.GetEnvironmentVariable("UPDATE_BASE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "http://api.app-updates.example";
        /// <summary>
        /// Both addresses are rebuilt on each read, so a change to the environment variable applies
        /// at the next use, and the trailing slash trimmed from the variable keeps the joined path
        /// from having a double slash.
        /// </summary>
        private static string VersionApiUrl => UpdateBaseUrl + "/api/update/version.php";
        /// <summary>
        /// The Velopack feed is separate from the policy endpoint: the policy decides whether an
        /// update is wanted, and the feed supplies the package that is actually installed.
        /// </summary>
        private static string VelopackFeedUrl => UpdateBaseUrl + "/updates";

        private const bool AllowDevelopmentBuildUpdate = false;

        /// <summary>
        /// Created once per service instance and reused for every policy request until Dispose
        /// releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private bool _disposed;

        public UpdateService()
        {
            // When this 15-second timeout expires, HttpClient throws a TaskCanceledException,
            // which is an OperationCanceledException. A slow server therefore ends as a cancelled
            // check rather than as a missing policy.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // A header parsing failure is swallowed, so the service still works, just without a
            // User-Agent.
            try
            {
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SocialPublishr-Updater/1.0");
            }
            catch
            {
                // Ignore if header parsing fails.
            }
        }

        /// <summary>
        /// Runs the whole check-and-update sequence and returns how it ended. Every exception is
        /// caught and mapped to a Failed result, so the caller never sees one thrown. The owner
        /// window is used as the parent of any message box shown along the way.
        /// </summary>
        public async Task<UpdateCheckResult> CheckAndApplyAsync(
            Window? owner = null,
            CancellationToken cancellationToken = default)
        {
            // Read before the try, so every result, including failures and cancellation, can carry
            // the running version.
            Version currentVersion = GetCurrentApplicationVersion();

            DebugLog("========================================");
            DebugLog("Starting update check.");
            DebugLog("Current version: " + currentVersion);

            try
            {
                // A token that is already cancelled stops here, before any network call, and ends
                // in the cancelled result of the outer handler.
                cancellationToken.ThrowIfCancellationRequested();

                UpdatePolicy? policy = await GetUpdatePolicyAsync(cancellationToken);

                // Null covers every non-cancellation failure of GetUpdatePolicyAsync: an HTTP
                // error status, an empty body, a network or JSON error, or a body that is the JSON
                // literal null. All of these are treated as nothing to do.
                if (policy == null)
                {
                    DebugLog("Update policy could not be loaded.");
                    return UpdateCheckResult.NoAction(currentVersion);
                }

                // Success defaults to false, so a body without that field also stops here.
                if (!policy.Success)
                {
                    DebugLog("Update API returned success=false.");
                    return UpdateCheckResult.NoAction(currentVersion);
                }

                DebugLog("Latest version from server: " + policy.LatestVersion);
                DebugLog("Minimum version from server: " + policy.MinimumVersion);
                DebugLog("Force update: " + policy.ForceUpdate);

                // Both server strings go through ParseVersion, so a leading v and suffixes after -
                // or + are tolerated. An empty or unparsable MinimumVersion becomes null and turns
                // the minimum check off.
                Version? latestVersion = ParseVersion(policy.LatestVersion);
                Version? minimumVersion = ParseVersion(policy.MinimumVersion);

                if (latestVersion == null)
                {
                    DebugLog("Invalid latestVersion returned by server.");
                    return UpdateCheckResult.NoAction(currentVersion);
                }

                // Example: running 1.2.0 with a minimum of 1.3.0 gives belowMinimum true even when
                // ForceUpdate is false. From here on this makes every failure as strict as a
                // forced update.
                bool belowMinimum =
                    minimumVersion != null &&
                    currentVersion < minimumVersion;

                // System.Version treats a missing part as lower. A server value of 2.0 has build
                // -1, so it compares older than a running 2.0.0 and does not count as newer.
                bool isNewerVersion =
                    latestVersion > currentVersion;

                if (!isNewerVersion)
                {
                    DebugLog("No newer version available.");

                    // Being under the minimum with nothing newer to install cannot be resolved by
                    // updating, so it goes to the forced-failure path. There the minimum
                    // comparison is also true, so the application shuts down.
                    if (belowMinimum)
                    {
                        DebugLog("WARNING: Current version is below minimum but server does not report a newer version.");
                        return await HandleForcedFailureAsync(
                            owner,
                            currentVersion,
                            policy,
                            "إعدادات التحديث غير متوافقة مع نسخة البرنامج الحالية.");
                    }

                    return UpdateCheckResult.NoAction(currentVersion);
                }

                DebugLog($"Update available: {currentVersion} -> {latestVersion}");

                UpdateManager? updateManager = null;

                try
                {
                    // The manager is created only after the policy reports a newer version, so the
                    // feed is never contacted when there is nothing to update to.
                    updateManager = new UpdateManager(VelopackFeedUrl);
                }
                catch (Exception ex)
                {
                    DebugLog("Failed to create Velopack UpdateManager.");
                    DebugLog(ex.ToString());

                    // For an optional update a setup failure is not fatal: the caller learns that
                    // an update exists but was not applied.
                    if (!policy.ForceUpdate && !belowMinimum)
                    {
                        return UpdateCheckResult.UpdateAvailable(
                            currentVersion,
                            latestVersion,
                            applied: false);
                    }

                    return await HandleForcedFailureAsync(
                        owner,
                        currentVersion,
                        policy,
                        "تعذر تشغيل نظام التحديث.");
                }

                // IsInstalled is false when the app runs outside a Velopack installation, and then
                // Velopack cannot update it. Both branches below return the same not-applied
                // UpdateAvailable result, with no dialog and no shutdown.
                if (!updateManager.IsInstalled)
                {
                    DebugLog("Application is not installed through Velopack.");
                    DebugLog("Automatic update is skipped for development build.");

                    if (belowMinimum || policy.ForceUpdate)
                    {
                        DebugLog("Forced update requested for development build.");
                        return UpdateCheckResult.UpdateAvailable(
                            currentVersion,
                            latestVersion,
                            applied: false);
                    }

                    return UpdateCheckResult.UpdateAvailable(
                        currentVersion,
                        latestVersion,
                        applied: false);
                }

                UpdateInfo? updateInfo;

                try
                {
                    DebugLog("Checking Velopack feed.");
                    // A null result means the feed offers nothing newer than the installed
                    // package, even though the policy said otherwise; that case is handled just
                    // below.
                    updateInfo = await updateManager.CheckForUpdatesAsync();
                }
                catch (Exception ex)
                {
                    DebugLog("Velopack feed check failed.");
                    DebugLog(ex.ToString());

                    if (!policy.ForceUpdate && !belowMinimum)
                    {
                        return UpdateCheckResult.UpdateAvailable(
                            currentVersion,
                            latestVersion,
                            applied: false);
                    }

                    return await HandleForcedFailureAsync(
                        owner,
                        currentVersion,
                        policy,
                        "تعذر الاتصال بخادم التحديث.");
                }

                if (updateInfo == null)
                {
                    DebugLog("Server says update exists, but Velopack feed returned no package.");

                    if (!policy.ForceUpdate && !belowMinimum)
                    {
                        return UpdateCheckResult.UpdateAvailable(
                            currentVersion,
                            latestVersion,
                            applied: false);
                    }

                    return await HandleForcedFailureAsync(
                        owner,
                        currentVersion,
                        policy,
                        "التحديث مطلوب ولكن ملف التحديث غير متوفر حاليًا.");
                }

                DebugLog("Starting automatic update.");
                DebugLog("No confirmation dialog will be shown.");

                // The notice has only an OK button and its result is ignored. Because it is modal,
                // the download begins once the user dismisses it.
                ShowAutomaticUpdateNotice(owner, currentVersion, latestVersion, policy, belowMinimum);

                try
                {
                    // The wait cursor is cleared on every path out of the download and again in
                    // the outer finally, so an exception cannot leave it stuck.
                    SetWaitCursor();

                    DebugLog("Downloading update package...");

                    // The progress callback receives a percentage and only logs it. Cancelling the
                    // token aborts the download and lands in the OperationCanceledException
                    // handler just below, not the outer one.
                    await updateManager.DownloadUpdatesAsync(updateInfo, progress =>
                    {
                        DebugLog("Update download progress: " + progress + "%");
                    }, cancellationToken);

                    ResetCursor();

                    DebugLog("Update download completed.");
                }
                catch (OperationCanceledException)
                {
                    ResetCursor();

                    DebugLog("Update download cancelled.");

                    // A cancelled forced download still goes through the forced-failure path, so
                    // cancelling does not let a mandatory update be skipped.
                    if (policy.ForceUpdate || belowMinimum)
                    {
                        return await HandleForcedFailureAsync(
                            owner,
                            currentVersion,
                            policy,
                            "تم إلغاء تنزيل التحديث الإجباري.");
                    }

                    return UpdateCheckResult.Failed(
                        currentVersion,
                        "تم إلغاء تنزيل التحديث.");
                }
                catch (Exception ex)
                {
                    ResetCursor();

                    DebugLog("Update download failed.");
                    DebugLog(ex.ToString());

                    if (policy.ForceUpdate || belowMinimum)
                    {
                        return await HandleForcedFailureAsync(
                            owner,
                            currentVersion,
                            policy,
                            "فشل تنزيل التحديث الإجباري.");
                    }

                    // For an optional update the exception text becomes the result message, so the
                    // caller sees the underlying error.
                    return UpdateCheckResult.Failed(
                        currentVersion,
                        ex.Message);
                }

                try
                {
                    DebugLog("Applying update.");
                    DebugLog("Application will restart automatically.");

                    // The Applied result below is returned only if this call comes back without
                    // throwing.
                    updateManager.ApplyUpdatesAndRestart(updateInfo);

                    return UpdateCheckResult.Applied(
                        currentVersion,
                        latestVersion);
                }
                catch (Exception ex)
                {
                    DebugLog("Failed to apply update.");
                    DebugLog(ex.ToString());

                    if (policy.ForceUpdate || belowMinimum)
                    {
                        return await HandleForcedFailureAsync(
                            owner,
                            currentVersion,
                            policy,
                            "فشل تثبيت التحديث.");
                    }

                    // Only a failed apply of an optional update shows its own error box here; the
                    // other optional failures return to the caller without any dialog.
                    MessageBox.Show(
                        owner,
                        "تم تنزيل التحديث لكن تعذر تثبيته.\n\n" + ex.Message,
                        "SocialPublishr",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    return UpdateCheckResult.Failed(
                        currentVersion,
                        ex.Message);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached by the early token check and by cancellation from the policy request,
                // including the HttpClient timeout that GetUpdatePolicyAsync rethrows.
                DebugLog("Update check cancelled.");
                return UpdateCheckResult.Failed(currentVersion, "تم إلغاء فحص التحديث.");
            }
            catch (Exception ex)
            {
                DebugLog("Unexpected update service error.");
                DebugLog(ex.ToString());

                // A network error is reported with a fixed connection message instead of the
                // exception text.
                if (ex is HttpRequestException)
                {
                    return UpdateCheckResult.Failed(
                        currentVersion,
                        "تعذر الاتصال بخادم التحديث.");
                }

                return UpdateCheckResult.Failed(currentVersion, ex.Message);
            }
            finally
            {
                // Runs on every exit, including early returns where no wait cursor was set; there
                // it simply sets the override to null again.
                ResetCursor();

                DebugLog("Update check finished.");
                DebugLog("========================================");
            }
        }

        /// <summary>
        /// Fetches and deserializes the policy and returns null for any failure except
        /// cancellation. Cancellation is rethrown so CheckAndApplyAsync can report it as cancelled
        /// rather than as no policy.
        /// </summary>
        private async Task<UpdatePolicy?> GetUpdatePolicyAsync(CancellationToken cancellationToken)
        {
            try
            {
                DebugLog("Requesting update policy:");
                DebugLog(VersionApiUrl);

                using HttpResponseMessage response =
                    await _httpClient.GetAsync(VersionApiUrl, cancellationToken);

                DebugLog("Update API status: " + (int)response.StatusCode);

                // A non-2xx status is logged and treated as no policy, and the body is not read.
                if (!response.IsSuccessStatusCode)
                {
                    DebugLog("Update API returned HTTP " + (int)response.StatusCode);
                    return null;
                }

                string json = await response.Content.ReadAsStringAsync(cancellationToken);

                if (string.IsNullOrWhiteSpace(json))
                {
                    DebugLog("Update API returned empty response.");
                    return null;
                }

                DebugLog("Update policy received.");

                // Property names match regardless of case through _jsonOptions, and fields missing
                // from the JSON keep the defaults set in UpdatePolicy.
                return JsonSerializer.Deserialize<UpdatePolicy>(json, _jsonOptions);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                DebugLog("Update policy request failed.");
                DebugLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads the running version from the informational version attribute. It falls back to the
        /// assembly version and then to 1.0.0, so callers always get a non-null Version, even when
        /// reflection throws.
        /// </summary>
        public static Version GetCurrentApplicationVersion()
        {
            try
            {
                // GetEntryAssembly can return null, and then the assembly containing this class is
                // used instead.
                Assembly? mainAssembly = Assembly.GetEntryAssembly()
                    ?? typeof(UpdateService).Assembly;

                AssemblyInformationalVersionAttribute? informationalVersion =
                    mainAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

                if (informationalVersion != null)
                {
                    string raw = informationalVersion.InformationalVersion;

                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // Example: 1.4.2-beta+abc123 is cut at + to 1.4.2-beta, then at - to
                        // 1.4.2, which parses as Version 1.4.2.
                        string clean = raw
                            .Split('+')[0]
                            .Split('-')[0]
                            .Trim();

                        if (Version.TryParse(clean, out Version? version))
                        {
                            return version;
                        }
                    }
                }

                // Reached when the attribute is absent, blank or does not parse after cleaning.
                return mainAssembly.GetName().Version ?? new Version(1, 0, 0);
            }
            catch (Exception ex)
            {
                DebugLog("Unable to detect application version.");
                DebugLog(ex.ToString());
                return new Version(1, 0, 0);
            }
        }

        /// <summary>
        /// Cleans like the application version parser but first trims whitespace and a leading v or
        /// V. Example: v2.3.1+build7 becomes 2.3.1. A single-part string such as 2 fails
        /// Version.TryParse and yields null.
        /// </summary>
        private static Version? ParseVersion(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string clean = value
                .Trim()
                .TrimStart('v', 'V')
                .Split('+')[0]
                .Split('-')[0]
                .Trim();

            return Version.TryParse(clean, out Version? parsed) ? parsed : null;
        }

        /// <summary>
        /// Shows a modal notice before the download. A forced update or belowMinimum changes only
        /// the opening line and the icon, and the release notes fall back to fixed text when the
        /// policy has none.
        /// </summary>
        private static void ShowAutomaticUpdateNotice(
            Window? owner,
            Version currentVersion,
            Version latestVersion,
            UpdatePolicy policy,
            bool belowMinimum)
        {
            try
            {
                string notes = string.IsNullOrWhiteSpace(policy.ReleaseNotes)
                    ? "تحديثات وتحسينات جديدة."
                    : policy.ReleaseNotes.Trim();

                string message;

                if (policy.ForceUpdate || belowMinimum)
                {
                    message =
                        "⚠️ يوجد تحديث إجباري لـ SocialPublishr.\n\n" +
                        $"الإصدار الحالي: {currentVersion}\n" +
                        $"الإصدار الجديد: {latestVersion}\n\n" +
                        "سيتم تنزيل التحديث تلقائيًا ثم إعادة تشغيل البرنامج.\n\n" +
                        "ملاحظات الإصدار:\n" +
                        notes;
                }
                else
                {
                    message =
                        "🆕 يوجد تحديث جديد لـ SocialPublishr.\n\n" +
                        $"الإصدار الحالي: {currentVersion}\n" +
                        $"الإصدار الجديد: {latestVersion}\n\n" +
                        "سيتم تنزيل التحديث تلقائيًا ثم إعادة تشغيل البرنامج.\n\n" +
                        "ملاحظات الإصدار:\n" +
                        notes;
                }

                MessageBox.Show(
                    owner,
                    message,
                    "SocialPublishr",
                    MessageBoxButton.OK,
                    policy.ForceUpdate || belowMinimum
                        ? MessageBoxImage.Warning
                        : MessageBoxImage.Information);
            }
            catch
            {
                // Ignore UI failures.
            }
        }

        /// <summary>
        /// Warns that updating is required, then requests shutdown when the policy forces an update
        /// or the running version is below a parseable minimum. It returns a completed task
        /// carrying a Failed result in every case.
        /// </summary>
        private static Task<UpdateCheckResult> HandleForcedFailureAsync(
            Window? owner,
            Version currentVersion,
            UpdatePolicy policy,
            string reason)
        {
            try
            {
                MessageBox.Show(
                    owner,
                    "⚠️ يجب تحديث SocialPublishr للاستمرار.\n\n" +
                    reason + "\n\n" +
                    "إذا استمرت المشكلة، تواصل معنا على WhatsApp:\n" +
                    "01000000000",
                    "SocialPublishr",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch
            {
                // Ignore UI failures.
            }

            // A version below the server's minimum is as mandatory as a forced update.
            if (policy.ForceUpdate || currentVersion < ParseVersion(policy.MinimumVersion))
            {
                // Version's less-than treats a null right side as smaller than any version, so an
                // empty or invalid MinimumVersion never causes a shutdown by itself.
                try
                {
                    // Shutdown is only requested here; the method still returns, so the awaiting
                    // caller receives the Failed result.
                    Application.Current.Shutdown();
                }
                catch
                {
                    // Ignore shutdown failures.
                }
            }

            // Task.FromResult gives an awaitable result without any asynchronous work, so callers
            // await this like the other paths.
            return Task.FromResult(
                UpdateCheckResult.Failed(currentVersion, reason));
        }

        /// <summary>
        /// Dispatcher.Invoke runs the cursor change on the UI thread, so these helpers also work
        /// after an await has resumed elsewhere. If no Application is running, the resulting
        /// exception is swallowed.
        /// </summary>
        private static void SetWaitCursor()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                });
            }
            catch
            {
                // Ignore cursor failures.
            }
        }

        private static void ResetCursor()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = null;
                });
            }
            catch
            {
                // Ignore cursor failures.
            }
        }

        /// <summary>
        /// Tries DebugConsole first and falls back to Debug.WriteLine only if that call throws.
        /// Both outputs carry the same [UPDATE] prefix.
        /// </summary>
        private static void DebugLog(string message)
        {
            try
            {
                DebugConsole.Debug("[UPDATE] " + message);
            }
            catch
            {
                try
                {
                    Debug.WriteLine("[UPDATE] " + message);
                }
                catch
                {
                    // Ignore logging failures.
                }
            }
        }

        /// <summary>
        /// The _disposed flag makes a second call return early without touching the already
        /// disposed client.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _httpClient.Dispose();
            }
            catch
            {
                // Ignore.
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Deserialized from the policy response. Success and ForceUpdate default to false and the
        /// strings default to empty when a field is absent, which ParseVersion turns into null.
        /// </summary>
        private sealed class UpdatePolicy
        {
            public bool Success { get; set; }

            public string LatestVersion { get; set; } = string.Empty;

            public string MinimumVersion { get; set; } = string.Empty;

            public bool ForceUpdate { get; set; }

            public string DownloadUrl { get; set; } = string.Empty;

            public string ReleaseNotes { get; set; } = string.Empty;
        }

        /// <summary>
        /// Immutable outcome of CheckAndApplyAsync, built only through the static factories.
        /// LatestVersion is null for NoAction and Failed, and Message is empty except for Failed.
        /// </summary>
        public sealed class UpdateCheckResult
        {
            public UpdateCheckStatus Status { get; }

            public Version CurrentVersion { get; }

            public Version? LatestVersion { get; }

            public string Message { get; }

            private UpdateCheckResult(
                UpdateCheckStatus status,
                Version currentVersion,
                Version? latestVersion,
                string message)
            {
                Status = status;
                CurrentVersion = currentVersion;
                LatestVersion = latestVersion;
                Message = message;
            }

            public static UpdateCheckResult NoAction(Version currentVersion)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.NoAction,
                    currentVersion,
                    null,
                    string.Empty);
            }

            /// <summary>
            /// Passing applied true yields the Applied status, so this factory can stand in for
            /// Applied; every call in this class passes false.
            /// </summary>
            public static UpdateCheckResult UpdateAvailable(
                Version currentVersion,
                Version latestVersion,
                bool applied)
            {
                return new UpdateCheckResult(
                    applied ? UpdateCheckStatus.Applied : UpdateCheckStatus.UpdateAvailable,
                    currentVersion,
                    latestVersion,
                    string.Empty);
            }

            public static UpdateCheckResult Applied(
                Version currentVersion,
                Version latestVersion)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.Applied,
                    currentVersion,
                    latestVersion,
                    string.Empty);
            }

            public static UpdateCheckResult Failed(
                Version currentVersion,
                string message)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    currentVersion,
                    null,
                    message);
            }
        }

        public enum UpdateCheckStatus
        {
            NoAction,
            UpdateAvailable,
            Applied,
            Failed
        }
    }
}
