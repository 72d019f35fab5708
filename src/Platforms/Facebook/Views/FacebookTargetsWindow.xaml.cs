/*
 * Lists saved Facebook pages and groups from FacebookTargetStorageService in a filterable grid and
 * lets the user open, delete or clear them. The full list is loaded into _allTargets when the
 * window loads and after every change. ApplyFilter builds the grid contents from that list using
 * the type combo box and the search text. Opening a target navigates the session and closes the
 * window, so a window built without a session can list and delete targets but not open them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;

namespace FenbeRo.Platforms.Facebook.Views
{
    public partial class FacebookTargetsWindow : Window
    {
        private readonly FacebookTargetStorageService _storage;
        /// <summary>
        /// Null only when the parameterless constructor is used; OpenSelectedAsync checks this
        /// before navigating.
        /// </summary>
        private readonly FacebookSessionService? _session;

        /// <summary>
        /// Unfiltered copy of everything storage returned. ApplyFilter never changes it, and the
        /// clear confirmation counts from it.
        /// </summary>
        private List<FacebookTarget> _allTargets = new();

        public FacebookTargetsWindow(FacebookSessionService session)
        {
            InitializeComponent();

            // A null session throws immediately instead of failing later, when a target is opened.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _storage = new FacebookTargetStorageService();

            // Loading starts in the Loaded handler because a constructor cannot await.
            Loaded += FacebookTargetsWindow_Loaded;
        }

        public FacebookTargetsWindow()
        {
            InitializeComponent();

            _storage = new FacebookTargetStorageService();

            Loaded += FacebookTargetsWindow_Loaded;
        }

        private async void FacebookTargetsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadTargetsAsync();
        }

        /// <summary>
        /// Replaces _allTargets from storage and reapplies the filter. On failure it empties the
        /// list and grid and shows the exception. It never throws to its callers, so the delete and
        /// clear handlers continue after it either way.
        /// </summary>
        private async Task LoadTargetsAsync()
        {
            try
            {
                StatusText.Text = "جاري تحميل النتائج...";

                _allTargets = await _storage.LoadAllAsync();
                ApplyFilter();

                StatusText.Text = $"تم تحميل {_allTargets.Count} نتيجة.";
            }
            catch (Exception ex)
            {
                _allTargets = new();
                TargetsGrid.ItemsSource = null;
                CountText.Text = "0 نتيجة";
                StatusText.Text = "فشل تحميل النتائج.";

                MessageBox.Show(
                    ex.ToString(),
                    "الصفحات والجروبات",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ApplyFilter()
        {
            IEnumerable<FacebookTarget> filtered = _allTargets;

            // Index 1 keeps groups and index 2 keeps pages; any other index, including -1 when
            // nothing is selected, keeps all types.
            if (FilterComboBox.SelectedIndex == 1)
            {
                filtered = filtered.Where(x => IsGroup(x.Type));
            }
            else if (FilterComboBox.SelectedIndex == 2)
            {
                filtered = filtered.Where(x => IsPage(x.Type));
            }

            string search = FilterTextBox.Text?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(search))
            {
                // A target matches if any of the five text fields contains the search text,
                // ignoring case; null or blank fields never match. Example: searching abc matches
                // a Url ending in /ABC.
                filtered = filtered.Where(x =>
                    Contains(x.Name, search) ||
                    Contains(x.FacebookId, search) ||
                    Contains(x.Url, search) ||
                    Contains(x.SourceKeyword, search) ||
                    Contains(x.SourceAccountName, search));
            }

            // Orders by newest LastSeenAt first, breaking ties by Name. ToList materializes the
            // query, so the grid gets a fixed snapshot and Count is computed once.
            var results = filtered
                .OrderByDescending(x => x.LastSeenAt)
                .ThenBy(x => x.Name)
                .ToList();

            TargetsGrid.ItemsSource = results;
            CountText.Text = results.Count.ToString() + " نتيجة";
        }

        private static bool IsGroup(FacebookTargetType type)
        {
            return type == FacebookTargetType.Group;
        }

        private static bool IsPage(FacebookTargetType type)
        {
            return type == FacebookTargetType.Page;
        }

        private static bool IsPage(FacebookSearchType type)
        {
            return type == FacebookSearchType.Page;
        }

        private static bool Contains(string? value, string search)
        {
            // Blank values return false before string.Contains is reached, which would otherwise
            // throw on null.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.Contains(
                search,
                StringComparison.OrdinalIgnoreCase);
        }

        private void FilterComboBox_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Changes raised before the window has loaded are ignored; the Loaded handler applies
            // the filter once the data is present.
            if (!IsLoaded)
                return;

            ApplyFilter();
        }

        private void FilterTextBox_TextChanged(
            object sender,
            System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            ApplyFilter();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadTargetsAsync();
        }

        private FacebookTarget? GetSelectedTarget()
        {
            return TargetsGrid.SelectedItem as FacebookTarget;
        }

        private async void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            await OpenSelectedAsync();
        }

        private async void TargetsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await OpenSelectedAsync();
        }

        /// <summary>
        /// Checks, in this order, for a selection, a non-blank URL and a ready session, and stops
        /// with a warning at the first one missing. On success the window closes; on failure it
        /// stays open and shows the error.
        /// </summary>
        private async Task OpenSelectedAsync()
        {
            FacebookTarget? target = GetSelectedTarget();

            if (target == null)
            {
                MessageBox.Show(
                    "اختر صفحة أو جروب أولًا.",
                    "Facebook",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (string.IsNullOrWhiteSpace(target.Url))
            {
                MessageBox.Show(
                    "الرابط غير موجود.",
                    "Facebook",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (_session == null || !_session.IsReady)
            {
                MessageBox.Show(
                    "افتح حساب Facebook من النافذة الرئيسية أولًا.",
                    "Facebook",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            try
            {
                StatusText.Text = "جاري فتح الرابط داخل البرنامج...";

                await _session.NavigateAsync(target.Url);

                Close();
            }
            catch (Exception ex)
            {
                StatusText.Text = "فشل فتح الرابط.";

                MessageBox.Show(
                    ex.ToString(),
                    "فتح الرابط",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            FacebookTarget? selected = GetSelectedTarget();

            if (selected == null)
            {
                MessageBox.Show(
                    "اختر نتيجة أولًا.",
                    "حذف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            MessageBoxResult result = MessageBox.Show(
                $"هل تريد حذف:\n\n{selected.Name}\n\nمن النتائج المحفوظة؟",
                "تأكيد الحذف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                StatusText.Text = "جاري الحذف...";

                // Deletion is keyed by both Id and Type. False means storage found no matching
                // entry, and the list is left as it was.
                bool deleted = await _storage.DeleteAsync(selected.Id, selected.Type);

                if (!deleted)
                {
                    MessageBox.Show(
                        "لم يتم العثور على العنصر.",
                        "حذف",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // The full list is reloaded instead of removing the item locally, and the status
                // set by that reload is then replaced with the deletion message.
                await LoadTargetsAsync();

                StatusText.Text = "تم حذف النتيجة.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "حذف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the unfiltered list, so this reports nothing saved only when storage is empty,
            // not when the filter hides every row.
            if (_allTargets.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد نتائج محفوظة.",
                    "مسح",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "سيتم حذف جميع الصفحات والجروبات المحفوظة.\n\n" +
                $"عدد النتائج: {_allTargets.Count}\n\n" +
                "هل أنت متأكد؟",
                "مسح جميع النتائج",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                StatusText.Text = "جاري مسح النتائج...";

                // Clears all of storage regardless of the current filter; the reload that follows
                // leaves the grid empty.
                await _storage.ClearAllAsync();
                await LoadTargetsAsync();

                StatusText.Text = "تم مسح جميع النتائج.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "مسح النتائج",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
