/*
 * Loads active saved accounts and active saved group targets from local storage, fetches the
 * remote server's group list, and matches each local group to a remote one by normalized URL, then
 * exact name, then a word-overlap score, writing any matched ID and URL back to local storage.
 * Each group's tick lives on a row object kept in _allGroups, while _groups is only the filtered
 * view bound to the list, so a selection survives searching. Creating a schedule validates the
 * form, re-matches the selected groups, syncs them to the server one by one, stops at the first
 * failure, and only then sends the create request. Cancel and delete act on the grid's selected
 * schedule and then reload the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenbeRo.Platforms.Facebook.Services;
using FenbeRo.Core.Remote;

namespace FenbeRo
{
    public partial class PublishingScheduleWindow : Window
    {
        private readonly FacebookAccountStorageService _accountStorage;
        private readonly FacebookTargetStorageService _targetStorage;
        /// <summary>
        /// One client per window, shared by every load, sync and schedule call below.
        /// </summary>
        private readonly ApiClient _apiClient = new ApiClient();

        /// <summary>
        /// Bound to AccountsList; rebuilt on every load, so a refresh clears all ticks.
        /// </summary>
        private readonly ObservableCollection<ScheduleAccountRow> _accounts = new();
        /// <summary>
        /// Only the rows that pass the current search text; the same row objects as _allGroups, not
        /// copies.
        /// </summary>
        private readonly ObservableCollection<ScheduleGroupRow> _groups = new();
        private readonly ObservableCollection<ScheduleItem> _schedules = new();
        /// <summary>
        /// Master list of every loaded group row; schedule creation reads selection from here, so
        /// ticked rows hidden by the search are still scheduled.
        /// </summary>
        private readonly List<ScheduleGroupRow> _allGroups = new();
        /// <summary>
        /// Cache of the server's groups, refilled by each LoadGroupsAsync and read by
        /// FindRemoteGroup; stays empty if the fetch fails.
        /// </summary>
        private readonly List<ApiGroup> _remoteGroups = new();

        public PublishingScheduleWindow()
        {
            InitializeComponent();

            _accountStorage = new FacebookAccountStorageService();
            _targetStorage = new FacebookTargetStorageService();

            AccountsList.ItemsSource = _accounts;
            GroupsList.ItemsSource = _groups;
            SchedulesGrid.ItemsSource = _schedules;

            // Defaults to tomorrow, so the default start time always passes the future-time check.
            ScheduleDatePicker.SelectedDate = DateTime.Today.AddDays(1);

            for (int hour = 0; hour < 24; hour++)
                HourComboBox.Items.Add(hour.ToString("00"));

            // Minutes come in steps of five (00, 05 … 55), so a start time can only land on a
            // five-minute mark.
            for (int minute = 0; minute < 60; minute += 5)
                MinuteComboBox.Items.Add(minute.ToString("00"));

            // "HH" yields a two-digit string that equals one of the hour items, so the selection
            // matches; at 23:xx this picks "00" on tomorrow's date.
            HourComboBox.SelectedItem = DateTime.Now.AddHours(1).ToString("HH");
            MinuteComboBox.SelectedItem = "00";

            // Loading waits for Loaded so the awaited calls run after the window is shown instead
            // of inside the constructor.
            Loaded += PublishingScheduleWindow_Loaded;
        }

        private async void PublishingScheduleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAllAsync();
        }

        /// <summary>
        /// Runs the three loads in order; if one throws, the later ones are skipped and only the
        /// exception message reaches the status bar. A schedule load the server refuses keeps its
        /// own message there.
        /// </summary>
        private async Task LoadAllAsync()
        {
            try
            {
                SetStatus("جاري تحميل الحسابات والجروبات والجدولة...");
                await LoadAccountsAsync();
                await LoadGroupsAsync();
                if (await LoadSchedulesAsync())
                    SetStatus("تم التحميل.");
            }
            catch (Exception ex)
            {
                SetStatus("خطأ: " + ex.Message);
            }
        }

        /// <summary>
        /// Inactive accounts are skipped; a blank name falls back to the account ID so every row
        /// has visible text.
        /// </summary>
        private async Task LoadAccountsAsync()
        {
            _accounts.Clear();

            var localAccounts = await _accountStorage.LoadAllAsync();
            foreach (var account in localAccounts)
            {
                if (!account.IsActive)
                    continue;

                _accounts.Add(new ScheduleAccountRow
                {
                    Id = account.Id,
                    Name = string.IsNullOrWhiteSpace(account.Name) ? account.Id : account.Name,
                    LocalAccount = account
                });
            }

            AccountsCountText.Text = $"{_accounts.Count} حساب";
        }

        /// <summary>
        /// All three lists are cleared first so a refresh does not leave duplicate or stale rows.
        /// </summary>
        private async Task LoadGroupsAsync()
        {
            _groups.Clear();
            _allGroups.Clear();
            _remoteGroups.Clear();

            var localTargets = await _targetStorage.LoadAllAsync();

            // Keeps active group targets with a URL; favourites first, then the most recently
            // seen, then by name. OrderBy buffers the source, so changing FacebookId and Url
            // inside the loop below does not disturb the order.
            var savedGroups = localTargets
                .Where(x =>
                    x != null &&
                    x.Type == Platforms.Facebook.Models.FacebookTargetType.Group &&
                    x.IsActive &&
                    !string.IsNullOrWhiteSpace(x.Url))
                .OrderByDescending(x => x.IsFavorite)
                .ThenByDescending(x => x.LastSeenAt)
                .ThenBy(x => x.Name);

            try
            {
                // If this call throws or reports failure, _remoteGroups stays empty and every
                // group keeps its local ID and URL.
                var remoteResponse = await _apiClient.GetGroupsAsync();

                if (remoteResponse.Success && remoteResponse.Groups != null)
                    _remoteGroups.AddRange(remoteResponse.Groups);
            }
            catch
            {
            }

            foreach (var group in savedGroups)
            {
                // Local values are the starting point; a remote match below can replace them.
                var groupId = group.FacebookId?.Trim() ?? string.Empty;
                var groupUrl = group.Url?.Trim() ?? string.Empty;
                var groupName = !string.IsNullOrWhiteSpace(group.Name)
                    ? group.Name
                    : group.FacebookId ?? string.Empty;

                // The name used for matching falls back to the FacebookId when the saved name is
                // blank.
                var remoteMatch = FindRemoteGroup(groupName, groupUrl);

                if (remoteMatch != null)
                {
                    // Remote values replace local ones only when they are non-empty, and a remote
                    // search URL is never taken as the group URL.
                    if (!string.IsNullOrWhiteSpace(remoteMatch.GroupId))
                        groupId = remoteMatch.GroupId.Trim();

                    if (!string.IsNullOrWhiteSpace(remoteMatch.GroupUrl) &&
                        !IsFacebookSearchUrl(remoteMatch.GroupUrl))
                    {
                        groupUrl = remoteMatch.GroupUrl.Trim();
                    }

                    // تحديث الجروب المحلي من بيانات VPS علشان الجدولة ترسل Group ID الحقيقي.
                    try
                    {
                        // Writing the resolved ID and URL back means later loads start from the
                        // remote values; if saving throws, the row still shows them for this
                        // session.
                        group.FacebookId = groupId;
                        group.Url = groupUrl;
                        group.LastUpdatedAt = DateTime.Now;
                        await _targetStorage.AddOrUpdateAsync(group);
                    }
                    catch
                    {
                    }
                }
                else if (IsFacebookSearchUrl(groupUrl))
                {
                    // لا نعرض رابط بحث كرابط جروب، لأنه غير صالح للنشر.
                    groupUrl = string.Empty;
                }

                // The display name falls back to "Group " plus the local ID; GroupId may still be
                // empty here when nothing supplied one.
                var row = new ScheduleGroupRow
                {
                    LocalId = group.Id,
                    GroupName = string.IsNullOrWhiteSpace(groupName) ? "Group " + group.Id : groupName,
                    GroupId = groupId,
                    GroupUrl = groupUrl,
                    LocalGroup = group
                };

                // The same instance goes into both lists, so a tick made in the visible list is
                // seen through _allGroups.
                _allGroups.Add(row);
                _groups.Add(row);
            }

            GroupsCountText.Text = $"{_groups.Count} جروب";
        }

        /// <summary>
        /// Case-insensitive substring test on "facebook.com/search/"; null or blank returns false.
        /// </summary>
        private static bool IsFacebookSearchUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            return url.IndexOf("facebook.com/search/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Three stages, first hit wins: normalized URL equality, then exact normalized name, then
        /// the best fuzzy name score. Remote groups with a blank GroupId are never returned, so a
        /// match always carries an ID. The URL stage is skipped for search URLs and for URLs that
        /// normalize to empty.
        /// </summary>
        private ApiGroup? FindRemoteGroup(string groupName, string groupUrl)
        {
            if (!IsFacebookSearchUrl(groupUrl))
            {
                var normalizedUrl = NormalizeFacebookGroupUrl(groupUrl);

                if (!string.IsNullOrWhiteSpace(normalizedUrl))
                {
                    var byUrl = _remoteGroups.FirstOrDefault(x =>
                        !string.IsNullOrWhiteSpace(x.GroupId) &&
                        NormalizeFacebookGroupUrl(x.GroupUrl) == normalizedUrl);

                    if (byUrl != null)
                        return byUrl;
                }
            }

            // Name stages need a non-blank normalized name; otherwise there is no match even if
            // remote groups exist.
            var normalizedName = NormalizeGroupName(groupName);

            if (string.IsNullOrWhiteSpace(normalizedName))
                return null;

            var exact = _remoteGroups.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.GroupId) &&
                NormalizeGroupName(x.GroupName) == normalizedName);

            if (exact != null)
                return exact;

            // Picks the highest-scoring candidate; on a tie, FirstOrDefault after the stable sort
            // keeps the one listed first by the server.
            var scored = _remoteGroups
                .Where(x => !string.IsNullOrWhiteSpace(x.GroupId))
                .Select(x => new
                {
                    Group = x,
                    Score = GroupNameMatchScore(normalizedName, NormalizeGroupName(x.GroupName))
                })
                .Where(x => x.Score >= 60)
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();

            return scored?.Group;
        }

        /// <summary>
        /// Scores two normalized names: 1000 for equality, 700 when both are at least 10 characters
        /// and one contains the other, otherwise 500 + 20 per shared word, but only with at least 3
        /// shared words covering at least 60% of the shorter name's distinct words. Example: "cairo
        /// used cars market sale" vs "used cars market cairo" shares 4 of the smaller set's 4
        /// words, ratio 1.0, score 580. Every non-zero score is at least 560, so the &gt;= 60
        /// filter in FindRemoteGroup passes any non-zero result.
        /// </summary>
        private static int GroupNameMatchScore(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return 0;

            if (left == right)
                return 1000;

            if (left.Length >= 10 && right.Length >= 10 && (left.Contains(right) || right.Contains(left)))
                return 700;

            // Splitting on single spaces is enough because NormalizeGroupName has already
            // collapsed every whitespace run into one space; sets drop repeated words.
            var leftWords = new HashSet<string>(left.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            var rightWords = new HashSet<string>(right.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);

            var smallest = Math.Min(leftWords.Count, rightWords.Count);
            if (smallest == 0)
                return 0;

            var matches = leftWords.Intersect(rightWords).Count();

            if (matches < 3)
                return 0;

            // Example: 5 words against 8 with 3 shared gives 3 / 5 = 0.60, which passes with 560;
            // with only 2 shared, the earlier check already returns 0.
            var ratio = matches / (double)smallest;

            if (ratio < 0.60)
                return 0;

            return 500 + (matches * 20);
        }

        /// <summary>
        /// Returns the trimmed ID of whatever FindRemoteGroup matches, or an empty string when
        /// there is no match or the ID is null.
        /// </summary>
        private string ResolveRemoteGroupId(string groupName, string groupUrl)
        {
            return FindRemoteGroup(groupName, groupUrl)?.GroupId?.Trim() ?? string.Empty;
        }

        private static string NormalizeFacebookGroupUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            return url.Trim()
                .TrimEnd('/')
                .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
                .Replace("www.facebook.com", "facebook.com", StringComparison.OrdinalIgnoreCase)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Collapses runs of spaces, tabs and line breaks into one space and lowercases with the
        /// invariant culture, e.g. "  My   Group\n" becomes "my group".
        /// </summary>
        private static string NormalizeGroupName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            return string.Join(" ", name.Trim()
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .ToLowerInvariant();
        }

        private async Task<bool> LoadSchedulesAsync()
        {
            // Cleared before the request, so on failure the grid is left empty and only the status
            // text explains why.
            _schedules.Clear();

            var response = await _apiClient.GetSchedulesAsync();

            if (!response.Success)
            {
                SetStatus("تعذر تحميل الجداول: " + response.Error);
                return false;
            }

            // A null list from the server counts as no schedules.
            foreach (var item in response.Schedules ?? new List<ScheduleItem>())
            {
                _schedules.Add(item);
            }

            return true;
        }

        private void SelectAllAccountsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var account in _accounts)
                account.IsSelected = true;

            // The row classes raise no change notifications, so without Refresh the check boxes
            // would keep showing their old state.
            AccountsList.Items.Refresh();
        }

        private void ClearAccountsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var account in _accounts)
                account.IsSelected = false;

            AccountsList.Items.Refresh();
        }

        /// <summary>
        /// Only rows visible under the current search are ticked; hidden rows keep their own state.
        /// </summary>
        private void SelectAllGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var group in _groups)
                group.IsSelected = true;

            GroupsList.Items.Refresh();
        }

        private void ClearGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var group in _groups)
                group.IsSelected = false;

            GroupsList.Items.Refresh();
        }

        /// <summary>
        /// Rebuilds the visible list from _allGroups, matching the text against name or ID,
        /// ignoring case. The row objects and their ticks are reused, so clearing the search shows
        /// earlier selections again.
        /// </summary>
        private void GroupSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var search = GroupSearchTextBox.Text?.Trim() ?? string.Empty;

            _groups.Clear();

            var filtered = string.IsNullOrWhiteSpace(search)
                ? _allGroups
                : _allGroups.Where(x =>
                    x.GroupName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    x.GroupId.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

            foreach (var group in filtered)
                _groups.Add(group);

            GroupsCountText.Text = $"{_groups.Count} جروب";
        }

        /// <summary>
        /// Guards against the slider and the text box re-triggering each other: setting one raises
        /// the other's change event.
        /// </summary>
        private bool _syncingInterval;

        private void IntervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's change event can fire while InitializeComponent is still building the
            // window, before these fields are assigned.
            if (IntervalTextBox == null || IntervalDescriptionText == null)
                return;

            if (_syncingInterval)
                return;

            _syncingInterval = true;

            // Rounds the double from the slider and clamps it to 30–1800 before showing it as
            // text.
            int seconds = ClampInterval((int)Math.Round(e.NewValue));

            IntervalTextBox.Text = seconds.ToString();
            IntervalDescriptionText.Text = FormatInterval(seconds);

            _syncingInterval = false;
        }

        private void IntervalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IntervalTextBox == null || IntervalSlider == null || IntervalDescriptionText == null)
                return;

            if (_syncingInterval)
                return;

            // Text that does not parse as an integer is ignored, leaving the slider and
            // description unchanged.
            if (!int.TryParse(IntervalTextBox.Text, out int seconds))
                return;

            // The clamped value is written back to the box only above the maximum, where more
            // digits cannot help; a value still short of the minimum stays as typed. The caret
            // moves to the end so typing continues after the rewritten text.
            int typed = seconds;
            seconds = ClampInterval(seconds);

            _syncingInterval = true;

            IntervalSlider.Value = seconds;
            if (typed > seconds)
            {
                IntervalTextBox.Text = seconds.ToString();
                IntervalTextBox.CaretIndex = IntervalTextBox.Text.Length;
            }
            IntervalDescriptionText.Text = FormatInterval(seconds);

            _syncingInterval = false;
        }

        private void RandomIntervalCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Checked and Unchecked can also fire during initialization, before the panel field
            // exists.
            if (RandomPanel == null || RandomIntervalCheckBox == null)
                return;

            RandomPanel.IsEnabled = RandomIntervalCheckBox.IsChecked == true;
        }

        private async void CreateScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Trimmed, non-blank, case-insensitively distinct account IDs; these are sent as
                // AccountKeys.
                var selectedAccounts = _accounts
                    .Where(x => x.IsSelected)
                    .Select(x => x.Id?.Trim() ?? string.Empty)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Re-matches ticked rows against the cached remote list so the IDs collected next
                // reflect the latest server data.
                foreach (var selectedGroup in _allGroups.Where(x => x.IsSelected))
                {
                    var remoteGroup = FindRemoteGroup(selectedGroup.GroupName, selectedGroup.GroupUrl);

                    if (remoteGroup != null)
                    {
                        if (!string.IsNullOrWhiteSpace(remoteGroup.GroupId))
                            selectedGroup.GroupId = remoteGroup.GroupId.Trim();

                        if (!string.IsNullOrWhiteSpace(remoteGroup.GroupUrl) &&
                            !IsFacebookSearchUrl(remoteGroup.GroupUrl))
                        {
                            selectedGroup.GroupUrl = remoteGroup.GroupUrl.Trim();
                        }
                    }
                }

                // Rows still without an ID are dropped here, so the check below only fails when no
                // ticked group has an ID.
                var selectedGroups = _allGroups
                    .Where(x => x.IsSelected)
                    .Select(x => x.GroupId?.Trim() ?? string.Empty)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Validation order: accounts, groups, content, start time; the first failure shows
                // a warning and nothing is sent.
                if (selectedAccounts.Count == 0)
                {
                    MessageBox.Show("اختر حساب Facebook واحدًا على الأقل.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (selectedGroups.Count == 0)
                {
                    MessageBox.Show("اختر جروبًا واحدًا على الأقل.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(ContentTextBox.Text))
                {
                    MessageBox.Show("اكتب محتوى المنشور.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (ScheduleDatePicker.SelectedDate == null ||
                    HourComboBox.SelectedItem == null ||
                    MinuteComboBox.SelectedItem == null)
                {
                    MessageBox.Show("حدد موعد البداية.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The combo items are the two-digit strings added in the constructor, so parsing
                // them yields 0–23 and 0–55.
                int hour = int.Parse(HourComboBox.SelectedItem.ToString() ?? "00");
                int minute = int.Parse(MinuteComboBox.SelectedItem.ToString() ?? "00");

                // Built in local time from the picked date plus hour and minute, e.g. tomorrow +
                // 14 + 30 gives 14:30:00.
                DateTime scheduleAt = ScheduleDatePicker.SelectedDate.Value.Date
                    .AddHours(hour)
                    .AddMinutes(minute);

                // The start must be strictly later than the local clock at the moment of clicking.
                if (scheduleAt <= DateTime.Now)
                {
                    MessageBox.Show("موعد البداية يجب أن يكون في المستقبل.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Unparsable text falls back to 30 seconds; every value is clamped to 30–1800, so
                // a min of 10 becomes 30 and a max of 5000 becomes 1800.
                int intervalSeconds = ClampInterval(int.TryParse(IntervalTextBox.Text, out var typedInterval) ? typedInterval : 30);
                bool randomInterval = RandomIntervalCheckBox.IsChecked == true;
                int randomMin = ClampInterval(int.TryParse(RandomMinTextBox.Text, out var min) ? min : 30);
                int randomMax = ClampInterval(int.TryParse(RandomMaxTextBox.Text, out var max) ? max : 1800);

                // Compared after clamping: min 900 with max 600 is rejected, while min 2000 with
                // max 2500 both become 1800 and pass.
                if (randomMax < randomMin)
                {
                    MessageBox.Show("Random Max يجب أن يكون أكبر من أو يساوي Random Min.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The tag of the selected item is sent as the publish mode, with "shared" when the
                // tag is null.
                var publishMode = ((ComboBoxItem)PublishModeComboBox.SelectedItem).Tag?.ToString() ?? "shared";

                // ScheduledAt is local time as text with no offset; PostType is always sent as
                // "text". GroupFacebookIds is replaced after the sync loop below.
                var request = new ScheduleCreateRequest
                {
                    PublishMode = publishMode,
                    Title = TitleTextBox.Text.Trim(),
                    Content = ContentTextBox.Text.Trim(),
                    ImageUrl = ImageUrlTextBox.Text.Trim(),
                    PostType = "text",
                    ScheduledAt = scheduleAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    IntervalSeconds = intervalSeconds,
                    RandomInterval = randomInterval,
                    RandomMinSeconds = randomMin,
                    RandomMaxSeconds = randomMax,
                    AccountKeys = selectedAccounts,
                    GroupFacebookIds = selectedGroups
                };

                SetStatus("جاري مزامنة جروبات Facebook مع VPS...");

                // Syncs ticked groups one at a time; the first group with no ID, with a search
                // URL, or with a failed sync stops everything before any schedule is created, and
                // groups synced before it stay synced.
                foreach (var selectedGroup in _allGroups.Where(x => x.IsSelected))
                {
                    var remoteGroup = FindRemoteGroup(selectedGroup.GroupName, selectedGroup.GroupUrl);
                    if (remoteGroup != null)
                    {
                        if (!string.IsNullOrWhiteSpace(remoteGroup.GroupId))
                            selectedGroup.GroupId = remoteGroup.GroupId.Trim();

                        if (!string.IsNullOrWhiteSpace(remoteGroup.GroupUrl) && !IsFacebookSearchUrl(remoteGroup.GroupUrl))
                            selectedGroup.GroupUrl = remoteGroup.GroupUrl.Trim();
                    }

                    var selectedGroupId = selectedGroup.GroupId?.Trim() ?? string.Empty;
                    var selectedGroupUrl = selectedGroup.GroupUrl?.Trim() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(selectedGroupId))
                    {
                        MessageBox.Show(
                            "تعذر تحديد الجروب الحقيقي: " + selectedGroup.GroupName + "\n\nلم يتم العثور على Facebook Group ID حقيقي في البيانات المحلية أو على VPS.\n\nالرابط الحالي: " + selectedGroupUrl,
                            "مزامنة Facebook",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        SetStatus("فشل مزامنة الجروب: لا يوجد Group ID حقيقي.");
                        return;
                    }

                    if (IsFacebookSearchUrl(selectedGroupUrl))
                    {
                        MessageBox.Show(
                            "الجروب المحدد ما زال يستخدم رابط بحث Facebook.\n\nالجروب: " + selectedGroup.GroupName,
                            "مزامنة Facebook",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        SetStatus("فشل مزامنة الجروب: رابط البحث غير صالح للنشر.");
                        return;
                    }

                    var syncResponse = await _apiClient.SyncFacebookGroupAsync(
                        selectedGroupId,
                        selectedGroup.GroupName,
                        selectedGroupUrl);

                    if (!syncResponse.Success)
                    {
                        var error = string.IsNullOrWhiteSpace(syncResponse.Error)
                            ? "فشل مزامنة جروب Facebook مع VPS."
                            : syncResponse.Error;

                        MessageBox.Show(
                            $"الجروب: {selectedGroup.GroupName}\n" +
                            $"Group ID: {selectedGroupId}\n\n{error}",
                            "مزامنة Facebook",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        SetStatus("فشل مزامنة جروبات Facebook مع VPS.");
                        return;
                    }
                }

                // Recomputed after the sync loop so the request carries the same IDs that were
                // synced, leaving out any row whose URL is a search URL.
                request.GroupFacebookIds = _allGroups
                    .Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.GroupId) && !IsFacebookSearchUrl(x.GroupUrl))
                    .Select(x => x.GroupId.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (request.GroupFacebookIds.Count == 0)
                {
                    MessageBox.Show(
                        "لم يتم العثور على Facebook Group ID حقيقي لأي جروب محدد. تأكد أن الجروبات المستخرجة تحتوي على رابط جروب حقيقي وليس رابط بحث.",
                        "جدولة النشر",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    SetStatus("فشل إنشاء الجدولة: لا توجد Group IDs صالحة.");
                    return;
                }

                SetStatus("جاري إنشاء الجدولة على VPS...");

                var response = await _apiClient.CreateScheduleAsync(request);

                if (!response.Success)
                {
                    MessageBox.Show(response.Error ?? "فشل إنشاء الجدولة.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetStatus("فشل إنشاء الجدولة.");
                    return;
                }

                // Reloads the grid so the new schedule appears; JobsCount comes from the server's
                // response.
                await LoadSchedulesAsync();

                SetStatus($"تم إنشاء الجدولة. عدد الـJobs: {response.JobsCount}");

                MessageBox.Show(
                    $"تم إنشاء الجدولة بنجاح.\n\nعدد عمليات النشر: {response.JobsCount}",
                    "جدولة النشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception during validation, sync or creation is shown both in the status
                // bar and in a dialog.
                SetStatus("خطأ: " + ex.Message);
                MessageBox.Show(ex.Message, "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cancels by the PostId of the grid's selected row with no confirmation step, then reloads
        /// the grid.
        /// </summary>
        private async void CancelScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = SchedulesGrid.SelectedItem as ScheduleItem;

            if (selected == null)
            {
                MessageBox.Show("اختر جدولة من القائمة أولًا.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var response = await _apiClient.CancelScheduleAsync(selected.PostId);

            if (!response.Success)
            {
                MessageBox.Show(response.Error ?? "فشل إلغاء الجدولة.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await LoadSchedulesAsync();
            SetStatus("تم إلغاء الجدولة.");
        }

        private async void DeleteScheduleButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = SchedulesGrid.SelectedItem as ScheduleItem;

            if (selected == null)
            {
                MessageBox.Show("اختر جدولة من القائمة أولًا.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"هل تريد حذف الجدولة رقم {selected.PostId}؟",
                "تأكيد الحذف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Only an explicit Yes deletes; No or closing the dialog leaves the schedule.
            if (confirm != MessageBoxResult.Yes)
                return;

            var response = await _apiClient.DeleteScheduleAsync(selected.PostId);

            if (!response.Success)
            {
                MessageBox.Show(response.Error ?? "فشل حذف الجدولة.", "جدولة النشر", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            await LoadSchedulesAsync();
            SetStatus("تم حذف الجدولة.");
        }

        /// <summary>
        /// Reloads accounts, groups and schedules; rows are rebuilt, so all ticks are lost.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadAllAsync();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Keeps intervals within the slider's own range of 30–1800 seconds.
        /// </summary>
        private static int ClampInterval(int value)
        {
            if (value < 30)
                return 30;

            if (value > 1800)
                return 1800;

            return value;
        }

        /// <summary>
        /// Below 60 shows seconds only; 120 gives whole minutes; 150 gives 2 minutes and 30
        /// seconds.
        /// </summary>
        private static string FormatInterval(int seconds)
        {
            if (seconds < 60)
                return $"{seconds} ثانية";

            var minutes = seconds / 60;
            var rest = seconds % 60;

            if (rest == 0)
                return $"{minutes} دقيقة";

            return $"{minutes} دقيقة و {rest} ثانية";
        }

        private void SetStatus(string text)
        {
            // Calls from a worker thread are marshalled to the UI thread with a blocking Invoke
            // before the text block is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => StatusText.Text = text);
                return;
            }

            StatusText.Text = text;
        }

        /// <summary>
        /// Plain properties with no change notification, which is why the select-all handlers call
        /// Items.Refresh; Id is what is sent as an account key.
        /// </summary>
        private sealed class ScheduleAccountRow
        {
            public bool IsSelected { get; set; }
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public Platforms.Facebook.Models.FacebookAccount? LocalAccount { get; set; }
        }

        /// <summary>
        /// GroupId holds the resolved group ID sent to the server and may be empty; GroupUrl may be
        /// blank when only a search URL was known.
        /// </summary>
        private sealed class ScheduleGroupRow
        {
            public bool IsSelected { get; set; }
            public string LocalId { get; set; } = string.Empty;
            public string GroupId { get; set; } = string.Empty;
            public string GroupName { get; set; } = string.Empty;
            public string GroupUrl { get; set; } = string.Empty;
            public Platforms.Facebook.Models.FacebookTarget? LocalGroup { get; set; }
        }
    }
}
