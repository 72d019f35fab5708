/*
 * The window that opens after sign-in, where the program's parts meet. It owns one account store,
 * one browser session over it (shown in BrowserHost), one task manager, one ApiClient and one
 * queue worker, and hands them to the windows it opens. From here the user keeps Facebook
 * accounts and opens one in the browser, searches for groups or pages and keeps them as targets,
 * extracts groups, analyses the open group or page, runs the queue worker, and opens the
 * publisher, targets, multi-account, schedule, tasks, people, interactions and debug windows. It
 * keeps the publisher window it opened last, and pauses, resumes or cancels that window's task.
 * Closing or logging out stops the worker, pauses and disposes the tasks and closes the session.
 * The update check runs once, when the first main window of the process loads.
 */
using FenbeRo.Authentication;
using FenbeRo.Core.Publishing;
using FenbeRo.Core.Remote;
using FenbeRo.Core.Tasks;
using FenbeRo.Core.Updates;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.MultiAccount;
using FenbeRo.Platforms.Facebook.Services;
using FenbeRo.Platforms.Facebook.Views;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace FenbeRo
{
    public partial class MainWindow : Window
    {
        private static bool _updateChecked;

        private readonly ApiClient _api = new();
        private readonly FacebookAccountStorageService _accountStorage = new();
        private readonly FacebookTargetStorageService _targetStorage = new();
        private readonly FacebookSessionService _session;
        private readonly TaskPersistenceService _taskPersistence = new();
        private readonly FacebookTaskManager _taskManager;
        private readonly VpsPublishWorker _worker;

        /// <summary>
        /// The publisher window opened last, for as long as it is open. The pause, resume and
        /// cancel buttons beside the publisher button act on its current task.
        /// </summary>
        private FacebookPublisherWindow? _publisherWindow;

        private CancellationTokenSource? _extractionCts;
        private bool _shutDown;

        public MainWindow()
        {
            InitializeComponent();

            _session = new FacebookSessionService(_accountStorage);
            _taskManager = new FacebookTaskManager(_taskPersistence);

            // The worker opens a job's account the same way the user's "open" does, on the UI
            // thread, so the browser it publishes with is the one shown here.
            _worker = new VpsPublishWorker(
                _api,
                _accountStorage,
                _session,
                account => Dispatcher.InvokeAsync(() => OpenAccountInBrowserAsync(account)).Task.Unwrap());

            _worker.StatusChanged += Worker_StatusChanged;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await _taskManager.InitializeAsync();
                await LoadAccountsAsync();

                if (!_updateChecked)
                {
                    _updateChecked = true;
                    using var updates = new UpdateService();
                    await updates.CheckAndApplyAsync(this);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_shutDown)
                return;

            // The clean-up saves the paused tasks, so the window waits for it before closing.
            e.Cancel = true;
            await ShutDownAsync();
            Close();
        }

        private async Task ShutDownAsync()
        {
            if (_shutDown)
                return;

            _shutDown = true;

            // Owned windows close first, while the task manager they use is still alive.
            foreach (var window in OwnedWindows.Cast<Window>().ToList())
                window.Close();

            try
            {
                _extractionCts?.Cancel();
                await _worker.StopAsync();
                _worker.Dispose();
                await _taskManager.PauseAllAsync();
                _taskManager.Dispose();
                _taskPersistence.Dispose();
                await _session.CloseAsync();
            }
            catch (Exception ex)
            {
                DebugConsole.Error("MainWindow shutdown: " + ex.Message);
            }
        }

        // ============================================================
        // Accounts
        // ============================================================

        private async Task LoadAccountsAsync()
        {
            AccountsGrid.ItemsSource = await _accountStorage.LoadAllAsync();
        }

        private FacebookAccount? SelectedAccount()
        {
            if (AccountsGrid.SelectedItem is FacebookAccount account)
                return account;

            MessageBox.Show("اختر حسابًا من القائمة أولًا.", "الحسابات", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        private string? TypedAccountName()
        {
            string name = AccountNameTextBox.Text.Trim();

            if (!string.IsNullOrWhiteSpace(name))
                return name;

            MessageBox.Show("اكتب اسم الحساب.", "الحسابات", MessageBoxButton.OK, MessageBoxImage.Warning);
            AccountNameTextBox.Focus();
            return null;
        }

        private async void AddAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (TypedAccountName() is not { } name)
                return;

            await RunAsync(async () =>
            {
                await _accountStorage.AddAsync(name);
                AccountNameTextBox.Clear();
                await LoadAccountsAsync();
            });
        }

        private async void RenameAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccount() is not { } account || TypedAccountName() is not { } name)
                return;

            await RunAsync(async () =>
            {
                await _accountStorage.RenameAsync(account.Id, name);
                await LoadAccountsAsync();
            });
        }

        private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccount() is not { } account)
                return;

            if (MessageBox.Show($"حذف الحساب {account.Name} وملف المتصفح الخاص به؟", "الحسابات", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await RunAsync(async () =>
            {
                // The open browser holds the account's profile folder, so it is closed first.
                if (_session.CurrentAccount?.Id == account.Id)
                {
                    await _session.CloseAsync();
                    BrowserHost.Children.Clear();
                }

                await _accountStorage.DeleteAsync(account.Id);
                await LoadAccountsAsync();
            });
        }

        private async void ToggleAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccount() is not { } account)
                return;

            await RunAsync(async () =>
            {
                await _accountStorage.SetActiveAsync(account.Id, !account.IsActive);
                await LoadAccountsAsync();
            });
        }

        private async void OpenAccountButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedAccount() is not { } account)
                return;

            await RunAsync(async () =>
            {
                SetStatus("جاري فتح الحساب: " + account.Name);
                await OpenAccountInBrowserAsync(account);

                var checkedAccount = await new FacebookLoginService(_session, _accountStorage).RefreshAccountLoginAsync();
                await LoadAccountsAsync();

                SetStatus(checkedAccount?.IsLoggedIn == true
                    ? "✅ الحساب مسجل الدخول في Facebook: " + account.Name
                    : "⚠ سجّل الدخول إلى Facebook في المتصفح: " + account.Name);
            });
        }

        /// <summary>
        /// Puts a new browser control for the account in the browser area, then starts it.
        /// </summary>
        private async Task OpenAccountInBrowserAsync(FacebookAccount account)
        {
            var webView = await _session.CreateWebViewAsync(account);

            BrowserHost.Children.Clear();
            BrowserHost.Children.Add(webView);

            await _session.InitializeAsync(account);
        }

        private bool EnsureSessionReady()
        {
            if (_session.IsReady && _session.CurrentAccount != null)
                return true;

            MessageBox.Show("افتح حساب Facebook من الحسابات أولًا.", "Facebook", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // ============================================================
        // Search and group extraction
        // ============================================================

        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            string keyword = SearchKeywordTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(keyword))
            {
                MessageBox.Show("اكتب كلمة البحث.", "البحث", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!EnsureSessionReady())
                return;

            var account = _session.CurrentAccount!;
            var type = SearchTypeComboBox.SelectedIndex == 1 ? FacebookSearchType.Pages : FacebookSearchType.Groups;
            int max = ReadPositive(SearchMaxTextBox, 50);

            SearchButton.IsEnabled = false;

            await RunAsync(async () =>
            {
                var search = new FacebookSearchService(_session, _accountStorage, _targetStorage);
                var results = await search.SearchAsync(keyword, type, max, false, SetStatus);

                foreach (var result in results)
                {
                    await _targetStorage.AddOrUpdateAsync(new FacebookTarget
                    {
                        Type = result.Type == FacebookSearchType.Page ? FacebookTargetType.Page : FacebookTargetType.Group,
                        Name = result.Name,
                        FacebookId = result.FacebookId,
                        Url = result.Url,
                        SourceKeyword = keyword,
                        SourceAccountName = result.SourceAccountName,
                        LastSeenAt = DateTime.Now,
                        IsActive = true
                    });
                }

                await _accountStorage.IncrementSearchCountAsync(account.Id);
                SetStatus($"تم حفظ {results.Count} نتيجة في الأهداف.");
            });

            SearchButton.IsEnabled = true;
        }

        private async void ExtractByKeywordButton_Click(object sender, RoutedEventArgs e)
        {
            string keyword = ExtractKeywordTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(keyword))
            {
                MessageBox.Show("اكتب الكلمة المفتاحية.", "استخراج الجروبات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int max = ReadPositive(ExtractMaxTextBox, 100);

            await ExtractAsync((service, mode, token) =>
                service.ExtractByModeAsync(keyword, mode, max, false, true, null, token, SetStatus));
        }

        private async void ExtractCurrentPageButton_Click(object sender, RoutedEventArgs e)
        {
            await ExtractAsync((service, mode, token) =>
                service.ExtractCurrentPageByModeAsync(mode, true, null, token, SetStatus));
        }

        private async Task ExtractAsync(
            Func<FacebookGroupExtractionService, FacebookGroupExtractionMode, CancellationToken, Task<List<FacebookGroupInfo>>> extract)
        {
            if (!EnsureSessionReady())
                return;

            var mode = Enum.Parse<FacebookGroupExtractionMode>(
                ((ComboBoxItem)ExtractModeComboBox.SelectedItem).Tag!.ToString()!);

            _extractionCts?.Cancel();
            var cts = new CancellationTokenSource();
            _extractionCts = cts;

            try
            {
                var groups = await extract(new FacebookGroupExtractionService(_session), mode, cts.Token);
                ExtractedGroupsList.ItemsSource = groups;
                SetStatus($"تم استخراج {groups.Count} جروب.");
            }
            catch (OperationCanceledException)
            {
                SetStatus("تم إلغاء الاستخراج.");
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void CancelExtractionButton_Click(object sender, RoutedEventArgs e)
        {
            _extractionCts?.Cancel();
        }

        // ============================================================
        // Analyses of the open page
        // ============================================================

        private async void AnalyzeGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureSessionReady())
                return;

            await RunAsync(async () =>
            {
                var service = new FacebookGroupAnalysisService(_session);
                var result = await service.AnalyzeCurrentPageAsync();
                await service.SaveAsync(result);

                AnalysisResultText.Text =
                    "الجروب: " + result.GroupName + "\n" +
                    "النوع: " + result.GroupType + "\n" +
                    "عدد الأعضاء: " + (result.MembersCount?.ToString("N0") ?? "غير معروف") + "\n" +
                    "النشر: " + result.PublishingStatus + "\n" +
                    "المنشورات الظاهرة: " + result.VisiblePostsCount;
            });
        }

        private async void AnalyzePageButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureSessionReady())
                return;

            await RunAsync(async () =>
            {
                var service = new FacebookPageAnalysisService(_session);
                var result = await service.AnalyzeCurrentPageAsync();
                await service.SaveAsync(result);

                AnalysisResultText.Text =
                    "الصفحة: " + result.PageName + "\n" +
                    "التصنيف: " + result.Category + "\n" +
                    "المتابعون: " + (result.FollowersCount?.ToString("N0") ?? "غير معروف") + "\n" +
                    "الإعجابات: " + (result.LikesCount?.ToString("N0") ?? "غير معروف") + "\n" +
                    "المنشورات الظاهرة: " + result.VisiblePostsCount;
            });
        }

        // ============================================================
        // Queue worker
        // ============================================================

        private void Worker_StatusChanged(string message)
        {
            Dispatcher.InvokeAsync(() =>
            {
                WorkerLogTextBox.AppendText(message + Environment.NewLine);
                WorkerLogTextBox.ScrollToEnd();
            });
        }

        private void WorkerStartButton_Click(object sender, RoutedEventArgs e)
        {
            _worker.Start();
        }

        private async void WorkerStopButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(_worker.StopAsync);
        }

        private void WorkerPauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_worker.IsPaused)
                _worker.Resume();
            else
                _worker.Pause();
        }

        private async void WorkerRunOnceButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAsync(_worker.RunOnceAsync);
        }

        // ============================================================
        // Windows and tools
        // ============================================================

        private void ShowOwned(Window window)
        {
            window.Owner = this;
            window.Show();
        }

        private void PublisherButton_Click(object sender, RoutedEventArgs e)
        {
            var window = new FacebookPublisherWindow(_session, _taskManager);
            _publisherWindow = window;
            window.Closed += (_, _) =>
            {
                if (_publisherWindow == window)
                    _publisherWindow = null;
            };
            ShowOwned(window);
        }

        private async void PublisherPauseButton_Click(object sender, RoutedEventArgs e)
        {
            await ControlPublisherTaskAsync(window => window.PauseCurrentTaskAsync(),
                "تم إيقاف مهمة النشر مؤقتًا.", "لم يتم إيقاف مهمة النشر مؤقتًا.");
        }

        private async void PublisherResumeButton_Click(object sender, RoutedEventArgs e)
        {
            await ControlPublisherTaskAsync(window => window.ResumeCurrentTaskAsync(),
                "تم استكمال مهمة النشر.", "لم يتم استكمال مهمة النشر.");
        }

        private async void PublisherCancelButton_Click(object sender, RoutedEventArgs e)
        {
            await ControlPublisherTaskAsync(window => window.CancelCurrentTaskAsync(),
                "تم إلغاء مهمة النشر.", "لم يتم إلغاء مهمة النشر.");
        }

        /// <summary>
        /// Pauses, resumes or cancels the current task of the open publisher window, then shows
        /// whether the task manager accepted it and the task's status in the status line.
        /// </summary>
        private async Task ControlPublisherTaskAsync(
            Func<FacebookPublisherWindow, Task<bool>> control, string accepted, string refused)
        {
            var window = _publisherWindow;

            if (window?.GetCurrentTask() == null)
            {
                MessageBox.Show(
                    window == null ? "افتح نافذة النشر أولًا." : "لا توجد مهمة نشر في نافذة النشر.",
                    "النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await RunAsync(async () =>
            {
                bool done = await control(window);
                var task = window.GetCurrentTask();

                SetStatus((done ? "✅ " + accepted : "⚠ " + refused) +
                    " حالة المهمة: " + (task == null ? "غير معروفة" : FacebookTasksWindow.GetStatusText(task.Status)));
            });
        }

        private void TargetsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new FacebookTargetsWindow(_session));
        }

        private void MultiAccountButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new MultiAccountPublisherWindow());
        }

        private void ScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new PublishingScheduleWindow());
        }

        private void TasksButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new FacebookTasksWindow(_taskManager));
        }

        private void PeopleButton_Click(object sender, RoutedEventArgs e)
        {
            var preset = Enum.Parse<PersonSourceType>(((Button)sender).Tag.ToString()!);
            ShowOwned(new FacebookPeopleExtractorWindow(_session, preset));
        }

        private void InteractionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowOwned(new FacebookPostInteractionsWindow(_session));
        }

        private void DebugConsoleButton_Click(object sender, RoutedEventArgs e)
        {
            DebugConsole.Show();
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            await ShutDownAsync();
            _api.Logout();

            var loginWindow = new LoginWindow();
            // The new sign-in window becomes the main window first, so closing this one does not
            // shut the application down.
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }

        // ============================================================
        // Helpers
        // ============================================================

        private async Task RunAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private static int ReadPositive(TextBox box, int fallback)
        {
            return int.TryParse(box.Text, out int value) && value > 0 ? value : fallback;
        }

        /// <summary>
        /// May be called from a background thread by the services' status callbacks.
        /// </summary>
        private void SetStatus(string message)
        {
            Dispatcher.InvokeAsync(() => StatusText.Text = message);
        }

        private void ShowError(string message)
        {
            SetStatus("❌ " + message);
            MessageBox.Show(this, message, "FenbeRo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
