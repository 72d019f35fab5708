/*
 * Shows the task manager's jobs in a grid and routes the buttons to its pause, cancel and delete
 * calls. RefreshTasks pulls every task from the manager, turns each into a display row cached in
 * _allRows, and ApplyFilter narrows that cache by search text and status into the grid. Search and
 * filter changes reuse the cache without asking the manager again. Each action re-reads the
 * selected task from the manager by id, calls the manager, then refreshes. The manager's
 * TaskChanged event, subscribed in the constructor and removed on close, also triggers a refresh
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenbeRo.Core.Tasks;

namespace FenbeRo
{
    public partial class FacebookTasksWindow : Window
    {
        private readonly FacebookTaskManager _taskManager;
        /// <summary>
        /// Set once the window has closed so that refreshes already queued by TaskChanged do
        /// nothing.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Every task as a row, unfiltered; ApplyFilter reads this, so filtering never calls the
        /// manager.
        /// </summary>
        private List<TaskRow> _allRows = new List<TaskRow>();

        public FacebookTasksWindow(FacebookTaskManager taskManager)
        {
            InitializeComponent();

            _taskManager = taskManager ?? throw new ArgumentNullException(nameof(taskManager));
            // The manager's event holds a reference to this window until the Closed handler
            // removes it.
            _taskManager.TaskChanged += TaskManager_TaskChanged;

            Loaded += FacebookTasksWindow_Loaded;
            Closed += FacebookTasksWindow_Closed;
        }

        private void FacebookTasksWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (RefreshTasks())
                StatusText.Text = "تم تحميل المهام.";
        }

        /// <summary>
        /// If GetAll or a row conversion throws, _allRows and the grid keep their previous contents
        /// and only the status line reports the error. The count shows all tasks, not just the ones
        /// the current filter lets through. Returns false after such an error, so callers keep it
        /// on the status line.
        /// </summary>
        private bool RefreshTasks()
        {
            try
            {
                var tasks = _taskManager.GetAll();

                _allRows = tasks
                    .Select(CreateRow)
                    .ToList();

                ApplyFilter();

                TaskCountText.Text = $"{tasks.Count} مهمة";
                return true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "فشل تحميل المهام: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Converts a task to display strings once per refresh. Progress is shown only when
        /// TotalCount is positive: 3 processed of 10 gives "3/10", while a TotalCount of 0 gives a
        /// dash. RawState keeps the source object so the status filter can compare the enum instead
        /// of the translated text.
        /// </summary>
        private static TaskRow CreateRow(FacebookTaskState state)
        {
            return new TaskRow
            {
                TaskId = state.TaskId,
                Name = state.Name,
                Type = state.Type.ToString(),
                AccountName = state.AccountName,
                Status = GetStatusText(state.Status),
                ProgressText = state.TotalCount > 0
                    ? $"{state.ProcessedCount}/{state.TotalCount}"
                    : "—",
                CurrentStep = state.CurrentStep,
                LastMessage = state.LastMessage,
                UpdatedAt = state.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                RawState = state
            };
        }

        /// <summary>
        /// Search runs first, then the status filter, and both narrow the same sequence, so a row
        /// must pass both. The query is deferred and only evaluated by the ToList at the end.
        /// </summary>
        private void ApplyFilter()
        {
            var rows = _allRows.AsEnumerable();

            var search = SearchTextBox.Text?.Trim() ?? "";

            // Matching is ordinal and case-insensitive over name, account, type and last message;
            // status and current step are not searched. Whitespace-only input is trimmed to empty
            // and skips the search.
            if (!string.IsNullOrWhiteSpace(search))
            {
                rows = rows.Where(x =>
                    Contains(x.Name, search) ||
                    Contains(x.AccountName, search) ||
                    Contains(x.Type, search) ||
                    Contains(x.LastMessage, search));
            }

            // "all", or any tag not listed, leaves the rows unfiltered; Pending has no entry of
            // its own and appears only under "all".
            switch (GetSelectedFilter())
            {
                case "running":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.Running);
                    break;

                case "paused":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.Paused);
                    break;

                case "resume":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.ResumePending);
                    break;

                case "completed":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.Completed);
                    break;

                case "failed":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.Failed);
                    break;

                case "cancelled":
                    rows = rows.Where(x =>
                        x.RawState.Status == FacebookTaskStatus.Cancelled);
                    break;
            }

            TasksGrid.ItemsSource = rows.ToList();
        }

        private string GetSelectedFilter()
        {
            if (StatusFilterComboBox.SelectedItem is ComboBoxItem item)
            {
                // An item without a Tag is treated as "all".
                return item.Tag?.ToString() ?? "all";
            }

            return "all";
        }

        private static bool Contains(string? value, string search)
        {
            // Empty or whitespace fields never match, so a row with no last message can still be
            // found through its other fields.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.Contains(
                search,
                StringComparison.OrdinalIgnoreCase);
        }

        internal static string GetStatusText(FacebookTaskStatus status)
        {
            // Status values not listed fall back to the enum name.
            return status switch
            {
                FacebookTaskStatus.Pending => "في الانتظار",
                FacebookTaskStatus.Running => "يعمل",
                FacebookTaskStatus.Paused => "متوقف مؤقتًا",
                FacebookTaskStatus.Completed => "اكتمل",
                FacebookTaskStatus.Failed => "فشل",
                FacebookTaskStatus.Cancelled => "ملغي",
                FacebookTaskStatus.ResumePending => "جاهز للاستكمال",
                _ => status.ToString()
            };
        }

        private FacebookTaskState? GetSelectedTask()
        {
            if (TasksGrid.SelectedItem is TaskRow row)
            {
                // Re-reads the task by id so the handlers check the manager's current state rather
                // than the row captured at the last refresh; a null result is handled the same as
                // no selection.
                return _taskManager.Get(row.TaskId);
            }

            return null;
        }

        private async void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            var task = GetSelectedTask();

            if (task == null)
            {
                MessageBox.Show(
                    "اختر مهمة أولًا.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The boolean says whether the manager paused the task; the list is refreshed either
            // way.
            var result = await _taskManager.PauseAsync(task.TaskId);

            StatusText.Text =
                result
                    ? "⏸ تم إيقاف المهمة مؤقتًا."
                    : "تعذر إيقاف المهمة.";

            RefreshTasks();
        }

        private async void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            var task = GetSelectedTask();

            if (task == null)
            {
                MessageBox.Show(
                    "اختر مهمة أولًا.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Only shows an information message; the manager is not called and the list is not
            // refreshed.
            MessageBox.Show(
                "استكمال المهمة من هذه النافذة يحتاج ربط Executor الخاص بكل نوع مهمة.\n\n" +
                "تم تجهيز Pause/Cancel والحفظ، والخطوة التالية هي ربط Resume ببيانات المهمة المحفوظة بالكامل.",
                "استكمال المهمة",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var task = GetSelectedTask();

            if (task == null)
            {
                MessageBox.Show(
                    "اختر مهمة أولًا.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var confirm = MessageBox.Show(
                "هل تريد إلغاء المهمة:\n\n" + task.Name,
                "تأكيد الإلغاء",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Anything other than Yes leaves the task untouched.
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            var result = await _taskManager.CancelAsync(task.TaskId);

            StatusText.Text =
                result
                    ? "■ تم إلغاء المهمة."
                    : "تعذر إلغاء المهمة.";

            RefreshTasks();
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var task = GetSelectedTask();

            if (task == null)
            {
                MessageBox.Show(
                    "اختر مهمة أولًا.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // These three statuses count as active, the same set CancelAllButton_Click cancels;
            // Pending, Completed, Failed and Cancelled tasks may be deleted. Changing one list
            // without the other makes the two buttons disagree about which tasks are active.
            if (task.Status == FacebookTaskStatus.Running ||
                task.Status == FacebookTaskStatus.Paused ||
                task.Status == FacebookTaskStatus.ResumePending)
            {
                MessageBox.Show(
                    "لا يمكن حذف مهمة نشطة.\n\nألغِ المهمة أولًا.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var confirm = MessageBox.Show(
                "حذف المهمة نهائيًا؟\n\n" + task.Name,
                "تأكيد الحذف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // DeleteAsync gives no result here, so the success message shows whenever the call
            // completes without throwing.
            await _taskManager.DeleteAsync(task.TaskId);

            StatusText.Text = "🗑 تم حذف المهمة.";

            RefreshTasks();
        }

        private async void CancelAllButton_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot taken once from the manager; tasks that become active after this point
            // are not included.
            var active = _taskManager.GetAll()
                .Where(x =>
                    x.Status == FacebookTaskStatus.Running ||
                    x.Status == FacebookTaskStatus.Paused ||
                    x.Status == FacebookTaskStatus.ResumePending)
                .ToList();

            if (active.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد مهام نشطة.",
                    "المهام",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var confirm = MessageBox.Show(
                $"سيتم إلغاء {active.Count} مهمة.\n\nهل تريد المتابعة؟",
                "إلغاء كل المهام",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // Cancels one task at a time, awaiting each; an exception from one is counted as a
            // failure so the rest are still cancelled, and the final message names the failures.
            int failed = 0;

            foreach (var task in active)
            {
                try
                {
                    if (!await _taskManager.CancelAsync(task.TaskId))
                        failed++;
                }
                catch
                {
                    failed++;
                }
            }

            StatusText.Text = failed == 0
                ? "■ تم إلغاء جميع المهام النشطة."
                : $"⚠ تعذر إلغاء {failed} من {active.Count} مهمة.";

            RefreshTasks();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (RefreshTasks())
                StatusText.Text = "🔄 تم تحديث قائمة المهام.";
        }

        private void StatusFilterComboBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            // Changes before the window has loaded are ignored; the Loaded handler does the first
            // refresh and applies the filter then.
            if (!IsLoaded)
            {
                return;
            }

            ApplyFilter();
        }

        private void SearchTextBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            // Every keystroke refilters the cached rows without calling the manager.
            if (!IsLoaded)
            {
                return;
            }

            ApplyFilter();
        }

        private void TaskManager_TaskChanged(FacebookTaskState state)
        {
            try
            {
                // BeginInvoke queues the refresh on the window's dispatcher thread, so the grid is
                // only touched there whichever thread raised the event. Every change reloads all
                // tasks, not just the one in state.
                Dispatcher.BeginInvoke(() =>
                {
                    // A refresh queued before the window closed can still run afterwards.
                    if (_closing)
                    {
                        return;
                    }

                    RefreshTasks();
                });
            }
            catch
            {
            }
        }

        private void TasksGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var task = GetSelectedTask();

            // Double-clicking with no row selected does nothing.
            if (task == null)
            {
                return;
            }

            MessageBox.Show(
                "المهمة:\n" + task.Name +

                "\n\nالحساب: " + task.AccountName +

                "\n\nالحالة: " + GetStatusText(task.Status) +

                "\n\nالخطوة: " + task.CurrentStep +

                "\n\nآخر رسالة:\n" + task.LastMessage,

                "تفاصيل المهمة",

                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FacebookTasksWindow_Closed(object? sender, EventArgs e)
        {
            // The flag is set first so any refresh already queued is skipped, then the handler is
            // removed so no new ones are queued.
            _closing = true;
            _taskManager.TaskChanged -= TaskManager_TaskChanged;
        }

        /// <summary>
        /// Display-only row; every column is pre-formatted text, so grid sorting compares strings.
        /// </summary>
        private sealed class TaskRow
        {
            public string TaskId { get; set; } = string.Empty;

            public string Name { get; set; } = string.Empty;

            public string Type { get; set; } = string.Empty;

            public string AccountName { get; set; } = string.Empty;

            public string Status { get; set; } = string.Empty;

            public string ProgressText { get; set; } = string.Empty;

            public string CurrentStep { get; set; } = string.Empty;

            public string LastMessage { get; set; } = string.Empty;

            public string UpdatedAt { get; set; } = string.Empty;

            /// <summary>
            /// CreateRow sets this for every row; null! only satisfies the nullable checks.
            /// </summary>
            public FacebookTaskState RawState { get; set; } = null!;
        }
    }
}
