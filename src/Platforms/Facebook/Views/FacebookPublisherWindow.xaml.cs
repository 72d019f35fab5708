/*
 * Publishes one post to a stored list of targets, one target at a time, as a task that can be
 * paused, resumed or cancelled. Targets come from FacebookTargetStorageService and saved posts
 * from a JSON file, and each list fills a combo box whose indices match the in-memory list.
 * Pressing Publish copies the form's settings into the task's Data dictionary as strings and hands
 * ExecutePublishingTaskAsync to the task manager. The loop reads every setting back from Data, not
 * from the controls, so a resumed task repeats the original choices. After each target the loop
 * saves the next index, so a pause, a closed window or a restart continues where it stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using FenbeRo.Core.Tasks;

namespace FenbeRo.Platforms.Facebook.Views
{
    public partial class FacebookPublisherWindow : Window
    {
        /// <summary>
        /// Required. PublishButton_Click checks IsReady and CurrentAccount on this session, and the
        /// publisher is built from the same session.
        /// </summary>
        private readonly FacebookSessionService _session;
        private readonly FacebookPublisherService _publisher;
        private readonly FacebookTargetStorageService _targetStorage;

        // يحتفظ بالأهداف التي تم جلبها بترتيبها الصحيح داخل ComboBox
        private List<FacebookTarget> _targets = new();

        /// <summary>
        /// One instance is reused for every random pause between posts, in both the form-based and
        /// the task-based interval helpers.
        /// </summary>
        private readonly Random _random = new();

        // الصور المختارة
        private string _image1Path = "";
        /// <summary>
        /// Slots two and three work like slot one: each holds a full file path, or "" once its
        /// remove handler clears it, and AddImageIfValid treats "" as no image.
        /// </summary>
        private string _image2Path = "";
        private string _image3Path = "";

        // المنشورات المحفوظة
        private readonly List<SavedPost> _savedPosts = new();
        /// <summary>
        /// Set when the saved-posts file exists but could not be read, so no save replaces it with
        /// the empty list.
        /// </summary>
        private bool _savedPostsUnreadable;

        /// <summary>
        /// True while a publishing run owns the window. PublishButton_Click returns at once while
        /// it is set, and the loop's finally block clears it only if the window is still open.
        /// </summary>
        private bool _publishing;

        /// <summary>
        /// Either the shared manager passed in or one this window creates itself. Every create,
        /// start, pause, resume and cancel goes through it.
        /// </summary>
        private readonly FacebookTaskManager _taskManager;
        /// <summary>
        /// Non-null only when the window created its own manager. OnClosed uses this to decide
        /// whether the window owns the manager and this persistence, and so must dispose them.
        /// </summary>
        private readonly TaskPersistenceService? _localTaskPersistence;
        /// <summary>
        /// Awaited in the Loaded handler before anything reads tasks. It is already complete when
        /// the manager comes from outside.
        /// </summary>
        private readonly Task? _localTaskManagerInitialization;
        /// <summary>
        /// Once true, status updates, the completion message box and the finally block's button
        /// reset are all skipped, because the window is being torn down.
        /// </summary>
        private bool _windowClosing;
        /// <summary>
        /// Makes the Closing handler's pause-then-close sequence run only once, so the second Close
        /// call passes straight through.
        /// </summary>
        private bool _closePauseStarted;

        /// <summary>
        /// Id of the publish task this window controls, set when a task is created or restored.
        /// Pause, resume, cancel and the close logic do nothing while it is blank.
        /// </summary>
        private string? _currentTaskId;
        /// <summary>
        /// Last state seen for that task, refreshed from TaskChanged and before a resume.
        /// </summary>
        private FacebookTaskState? _currentTaskState;

        /// <summary>
        /// Saved posts live in the per-user local application data folder, under
        /// FenbeRo\FacebookPosts.json.
        /// </summary>
        private string SavedPostsFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenbeRo",
                "FacebookPosts.json");

        /// <summary>
        /// JSON shape of one saved post. The file holds a list of these, written with default
        /// property names.
        /// </summary>
        private sealed class SavedPost
        {
            /// <summary>
            /// Acts as the key: saving a post whose name matches a stored one, ignoring case,
            /// replaces that entry.
            /// </summary>
            public string Name { get; set; } = "";
            public string Text { get; set; } = "";
            public string Link { get; set; } = "";
        }

        /// <summary>
        /// Passes a null task manager, so the other constructor creates a private one that this
        /// window owns.
        /// </summary>
        public FacebookPublisherWindow(FacebookSessionService session)
            : this(session, null)
        {
        }

        /// <summary>
        /// When taskManager is null, the window builds its own TaskPersistenceService and
        /// FacebookTaskManager and starts their initialization without waiting. The Loaded handler
        /// awaits that initialization before reading tasks.
        /// </summary>
        public FacebookPublisherWindow(
            FacebookSessionService session,
            FacebookTaskManager? taskManager)
        {
            // Runs first so the named controls exist before any handler or field setup touches
            // them.
            InitializeComponent();

            _session = session ?? throw new ArgumentNullException(nameof(session));
            _publisher = new FacebookPublisherService(_session);
            _targetStorage = new FacebookTargetStorageService();

            if (taskManager != null)
            {
                // A manager from outside is treated as already initialized, so the placeholder is
                // a finished task and OnClosed will not dispose the manager.
                _taskManager = taskManager;
                _localTaskPersistence = null;
                _localTaskManagerInitialization = Task.CompletedTask;
            }
            else
            {
                _localTaskPersistence = new TaskPersistenceService();
                _taskManager = new FacebookTaskManager(_localTaskPersistence);
                // Awaited later in FacebookPublisherWindow_Loaded. This task does not fault,
                // because InitializeLocalTaskManagerAsync logs and swallows errors.
                _localTaskManagerInitialization = InitializeLocalTaskManagerAsync();
            }

            Loaded += FacebookPublisherWindow_Loaded;
            Closing += FacebookPublisherWindow_Closing;
            // Kept for the window's lifetime and removed in OnClosed, so a shared manager stops
            // calling into a closed window.
            _taskManager.TaskChanged += TaskManager_TaskChanged;
        }

        /// <summary>
        /// A failed InitializeAsync is only logged, and the window carries on with whatever the
        /// manager already holds.
        /// </summary>
        private async Task InitializeLocalTaskManagerAsync()
        {
            try
            {
                await _taskManager.InitializeAsync();
            }
            catch (Exception ex)
            {
                DebugLog("Local TaskManager initialization error: " + ex);
            }
        }

        /// <summary>
        /// Startup order matters. The manager must be initialized before any task is read. Targets
        /// and saved posts must be loaded before restore, because restore selects a target by
        /// index.
        /// </summary>
        private async void FacebookPublisherWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_localTaskManagerInitialization != null)
                    await _localTaskManagerInitialization;

                await LoadTargetsAsync();
                await LoadSavedPostsAsync();
                // Runs last because RestoreTaskUiFromState selects a combo item by its stored
                // TargetIndex, which needs the targets combo filled first.
                TryRestoreLastPublishTask();

                // The ready message appears only when no task was restored, so the restore message
                // stays visible.
                if (string.IsNullOrWhiteSpace(_currentTaskId))
                    StatusText.Text = "جاهز للنشر ✅";
            }
            catch (Exception ex)
            {
                // A failure in the initialization wait, target loading or saved-post loading ends
                // up here. The window stays open with an empty or partial form.
                StatusText.Text = "فشل تحميل الناشر.";
                DebugLog("Publisher Window Load ERROR: " + ex);

                MessageBox.Show(
                    ex.Message,
                    "تحميل الأهداف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces _targets and rebuilds the combo in the same order, so combo index i always
        /// names _targets[i]; the loop and restore code rely on that match. Each entry reads as
        /// "Name  [Type]", and the first target is preselected when any exist.
        /// </summary>
        private async Task LoadTargetsAsync()
        {
            _targets = await _targetStorage.LoadAllAsync();
            TargetsComboBox.Items.Clear();

            foreach (var target in _targets)
                TargetsComboBox.Items.Add($"{target.Name}  [{target.Type}]");

            if (TargetsComboBox.Items.Count > 0)
                TargetsComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads saved posts from disk, starting from an empty list. A missing or blank file
        /// leaves the list empty. A read or parse error is logged and marks the file unreadable, so
        /// the window still opens, with no saved posts, and no save overwrites the file.
        /// </summary>
        private async Task LoadSavedPostsAsync()
        {
            try
            {
                _savedPosts.Clear();

                var directory = Path.GetDirectoryName(SavedPostsFilePath);
                if (string.IsNullOrWhiteSpace(directory))
                    return;

                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every load.
                Directory.CreateDirectory(directory);

                if (!File.Exists(SavedPostsFilePath))
                {
                    RefreshSavedPostsComboBox();
                    return;
                }

                var json = await File.ReadAllTextAsync(SavedPostsFilePath);

                if (string.IsNullOrWhiteSpace(json))
                {
                    RefreshSavedPostsComboBox();
                    return;
                }

                // A JSON null deserializes to null, and then nothing is added.
                var posts = JsonSerializer.Deserialize<List<SavedPost>>(json);

                if (posts != null)
                    _savedPosts.AddRange(posts);

                RefreshSavedPostsComboBox();
            }
            catch (Exception ex)
            {
                _savedPostsUnreadable = true;
                DebugLog("Failed to load saved Facebook posts: " + ex);
            }
        }

        /// <summary>
        /// Writes the whole list back as indented JSON, replacing the file. Write errors are not
        /// caught here; the save and delete handlers catch them and show a message, as they do
        /// the refusal to replace a file that could not be read.
        /// </summary>
        private async Task SaveSavedPostsAsync()
        {
            if (_savedPostsUnreadable)
                throw new IOException("تعذر قراءة ملف المنشورات المحفوظة، لذلك لم يتم استبداله.");

            var directory = Path.GetDirectoryName(SavedPostsFilePath);
            if (string.IsNullOrWhiteSpace(directory))
                return;

            Directory.CreateDirectory(directory);

            var json = JsonSerializer.Serialize(
                _savedPosts,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            await File.WriteAllTextAsync(SavedPostsFilePath, json);
        }

        /// <summary>
        /// Rebuilds the names from _savedPosts and selects selectedIndex if it is in range,
        /// otherwise the first post. Setting SelectedIndex raises SelectionChanged, which copies
        /// that post into the editors, so a refresh also loads the chosen post's text and link.
        /// Example: with three posts and -1 passed, index 0 is selected.
        /// </summary>
        private void RefreshSavedPostsComboBox(int selectedIndex = -1)
        {
            SavedPostsComboBox.Items.Clear();

            foreach (var post in _savedPosts)
                SavedPostsComboBox.Items.Add(post.Name);

            if (_savedPosts.Count == 0)
            {
                SavedPostsComboBox.SelectedIndex = -1;
                return;
            }

            if (selectedIndex >= 0 && selectedIndex < _savedPosts.Count)
                SavedPostsComboBox.SelectedIndex = selectedIndex;
            else
                SavedPostsComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Takes the name, text and link from the editors, trimmed. Name and text are required, and
        /// the link may be empty. A stored post with the same name, compared ignoring case, is
        /// replaced at its old position. Example: saving "Offer" over "offer" keeps one entry and
        /// takes the new spelling.
        /// </summary>
        private async void SavePostButton_Click(object sender, RoutedEventArgs e)
        {
            var name = SavedPostNameTextBox.Text?.Trim() ?? "";
            var text = PostTextBox.Text?.Trim() ?? "";
            var link = LinkTextBox.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(
                    "اكتب اسمًا للمنشور أولًا.",
                    "حفظ المنشور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                MessageBox.Show(
                    "اكتب نص المنشور أولًا.",
                    "حفظ المنشور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var existingIndex = _savedPosts.FindIndex(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            var savedPost = new SavedPost
            {
                Name = name,
                Text = text,
                Link = link
            };

            // existingIndex ends as the index to reselect: the replaced slot, or the new last one.
            if (existingIndex >= 0)
            {
                _savedPosts[existingIndex] = savedPost;
            }
            else
            {
                _savedPosts.Add(savedPost);
                existingIndex = _savedPosts.Count - 1;
            }

            try
            {
                // The combo is rebuilt and the new entry selected only after the file write
                // succeeds.
                await SaveSavedPostsAsync();
                RefreshSavedPostsComboBox(existingIndex);
                StatusText.Text = "💾 تم حفظ المنشور: " + name;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر حفظ المنشور.\n\n" + ex.Message,
                    "حفظ المنشور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the chosen saved post into the text, link and name boxes. Clearing the items sets
        /// the index to -1, and this handler returns on that, so a rebuild does not blank the
        /// editors before the new selection arrives.
        /// </summary>
        private void SavedPostsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var index = SavedPostsComboBox.SelectedIndex;

            if (index < 0 || index >= _savedPosts.Count)
                return;

            var post = _savedPosts[index];

            PostTextBox.Text = post.Text;
            LinkTextBox.Text = post.Link;
            SavedPostNameTextBox.Text = post.Name;
        }

        /// <summary>
        /// Asks for confirmation, removes the selected post from the list, then rewrites the file.
        /// On success the name box is cleared and the combo reselects the first remaining post,
        /// which refills the editors through SelectionChanged. With no posts left, nothing is
        /// selected.
        /// </summary>
        private async void DeleteSavedPostButton_Click(object sender, RoutedEventArgs e)
        {
            var index = SavedPostsComboBox.SelectedIndex;

            if (index < 0 || index >= _savedPosts.Count)
            {
                MessageBox.Show(
                    "اختر منشورًا محفوظًا أولًا.",
                    "حذف المنشور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var name = _savedPosts[index].Name;

            var result = MessageBox.Show(
                "هل تريد حذف المنشور:\n\n" + name,
                "حذف المنشور",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            _savedPosts.RemoveAt(index);

            try
            {
                await SaveSavedPostsAsync();
                SavedPostNameTextBox.Clear();
                RefreshSavedPostsComboBox();
                StatusText.Text = "🗑 تم حذف المنشور.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر حفظ التغيير.\n\n" + ex.Message,
                    "حذف المنشور",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// True only when the selected mode item's Tag is "rotate". Any other selection, or none,
        /// counts as fixed mode.
        /// </summary>
        private bool IsRotatePostsMode()
        {
            var selected = PostSelectionModeComboBox.SelectedItem as ComboBoxItem;
            return string.Equals(selected?.Tag?.ToString(), "rotate", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A selected saved post wins over the editor: its text is returned even if PostTextBox was
        /// edited after it was selected. The editor text is used only when no saved post is
        /// selected, for example when the list is empty.
        /// </summary>
        private string GetFixedPostText()
        {
            var selectedIndex = SavedPostsComboBox.SelectedIndex;

            if (selectedIndex >= 0 && selectedIndex < _savedPosts.Count)
                return _savedPosts[selectedIndex].Text?.Trim() ?? "";

            return PostTextBox.Text?.Trim() ?? "";
        }

        /// <summary>
        /// Picks a target's text from the live form. In fixed mode every target gets the same text.
        /// In rotate mode, saved posts cycle starting from the first post at the start target.
        /// Example: start index 2, three saved posts, target 6 gives offset 4 and post 4 % 3 = 1,
        /// the second post.
        /// </summary>
        private string GetPostTextForTarget(int targetIndex, int startTargetIndex)
        {
            if (!IsRotatePostsMode())
                return GetFixedPostText();

            if (_savedPosts.Count == 0)
                return "";

            var relativeIndex = targetIndex - startTargetIndex;
            var postIndex = relativeIndex % _savedPosts.Count;

            return _savedPosts[postIndex].Text?.Trim() ?? "";
        }

        /// <summary>
        /// Uses the same selection rule as GetPostTextForTarget, but for the link. Fixed mode
        /// prefers the selected saved post's link, then LinkTextBox. Rotate mode takes the link
        /// from the rotated post, so text and link always come from one saved post.
        /// </summary>
        private string GetLinkForTarget(int targetIndex, int startTargetIndex)
        {
            if (!IsRotatePostsMode())
            {
                var selectedIndex = SavedPostsComboBox.SelectedIndex;

                if (selectedIndex >= 0 && selectedIndex < _savedPosts.Count)
                    return _savedPosts[selectedIndex].Link?.Trim() ?? "";

                return LinkTextBox.Text?.Trim() ?? "";
            }

            if (_savedPosts.Count == 0)
                return "";

            var relativeIndex = targetIndex - startTargetIndex;
            var postIndex = relativeIndex % _savedPosts.Count;

            return _savedPosts[postIndex].Link?.Trim() ?? "";
        }

        /// <summary>
        /// The three pick handlers, and the three remove handlers below, differ only in which slot
        /// they touch.
        /// </summary>
        private void PickImage1_Click(object sender, RoutedEventArgs e)
        {
            PickImage(1);
        }

        private void PickImage2_Click(object sender, RoutedEventArgs e)
        {
            PickImage(2);
        }

        private void PickImage3_Click(object sender, RoutedEventArgs e)
        {
            PickImage(3);
        }

        /// <summary>
        /// Opens a single-file picker limited to jpg, jpeg, png and webp files, then loads a
        /// preview before storing the path. The slot changes only if the preview loads, so an
        /// unreadable file leaves the previous choice in place. Any imageNumber other than 1 or 2
        /// goes to slot three.
        /// </summary>
        private void PickImage(int imageNumber)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Images|*.jpg;*.jpeg;*.png;*.webp",
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
                return;

            var filePath = dialog.FileName;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards and load errors surface inside this try.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();

                if (imageNumber == 1)
                {
                    _image1Path = filePath;
                    Image1Preview.Source = bitmap;
                    Image1NameText.Text = Path.GetFileName(filePath);
                }
                else if (imageNumber == 2)
                {
                    _image2Path = filePath;
                    Image2Preview.Source = bitmap;
                    Image2NameText.Text = Path.GetFileName(filePath);
                }
                else
                {
                    _image3Path = filePath;
                    Image3Preview.Source = bitmap;
                    Image3NameText.Text = Path.GetFileName(filePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تحميل الصورة داخل البرنامج.\n\n" + ex.Message,
                    "الصورة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Setting the path to "" is what drops the image from the next publish; the preview and
        /// label are reset to match.
        /// </summary>
        private void RemoveImage1_Click(object sender, RoutedEventArgs e)
        {
            _image1Path = "";
            Image1Preview.Source = null;
            Image1NameText.Text = "لم يتم اختيار صورة";
        }

        private void RemoveImage2_Click(object sender, RoutedEventArgs e)
        {
            _image2Path = "";
            Image2Preview.Source = null;
            Image2NameText.Text = "لم يتم اختيار صورة";
        }

        private void RemoveImage3_Click(object sender, RoutedEventArgs e)
        {
            _image3Path = "";
            Image3Preview.Source = null;
            Image3NameText.Text = "لم يتم اختيار صورة";
        }

        /// <summary>
        /// Opens the AI settings window with this window as its owner. Nothing here reads a result
        /// from it.
        /// </summary>
        private void FacebookAiButton_Click(object sender, RoutedEventArgs e)
        {
            FenbeRo.Platforms.Facebook.AI.FacebookAiSettingsLauncher.Show(this);
        }

        /// <summary>
        /// Reads the seconds from the selected interval item's Tag. Values below 30 are raised to
        /// 30. A missing selection or a non-numeric Tag falls back to 30. Example: the two-minute
        /// item has Tag 120 and returns 120.
        /// </summary>
        private int GetSelectedIntervalSeconds()
        {
            if (PostIntervalComboBox.SelectedItem is ComboBoxItem item)
            {
                if (int.TryParse(item.Tag?.ToString(), out var seconds))
                    return Math.Max(30, seconds);
            }

            return 30;
        }

        /// <summary>
        /// With random off, returns the chosen interval. With random on, returns a random whole
        /// number of seconds between 30 and the chosen interval.
        /// </summary>
        private int GetNextIntervalSeconds()
        {
            var selectedSeconds = GetSelectedIntervalSeconds();

            if (RandomIntervalCheckBox.IsChecked != true)
                return selectedSeconds;

            // لو الفاصل المخصص 30 ثانية، الحد الأدنى يظل 30 فقط.
            if (selectedSeconds <= 30)
                return 30;

            // Random.Next excludes its upper bound, hence selectedSeconds + 1. Example: 120
            // selected gives a value from 30 to 120 inclusive.
            return _random.Next(30, selectedSeconds + 1);
        }

        /// <summary>
        /// Builds an Arabic duration for status text. Under 60 seconds, only seconds are shown.
        /// Whole minutes use dedicated words for one and two, the plural form for three to ten, and
        /// the singular form above ten. Any other value shows minutes and seconds. Examples: 45
        /// gives "45 ثانية", 90 gives "دقيقة و 30 ثانية", 300 gives "5 دقائق", 1800 gives "30
        /// دقيقة".
        /// </summary>
        private static string FormatDuration(int totalSeconds)
        {
            if (totalSeconds < 60)
                return totalSeconds + " ثانية";

            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;

            if (seconds == 0)
            {
                if (minutes == 1) return "دقيقة واحدة";
                if (minutes == 2) return "دقيقتين";
                if (minutes >= 3 && minutes <= 10) return minutes + " دقائق";
                return minutes + " دقيقة";
            }

            if (minutes == 1)
                return "دقيقة و " + seconds + " ثانية";

            return minutes + " دقيقة و " + seconds + " ثانية";
        }

        /// <summary>
        /// Checks the form, copies every setting into a new publish task, then starts it. The
        /// checks run in order: a target must be selected; rotate mode needs a saved post and fixed
        /// mode needs text; the session must be ready; targets and an account must exist. The
        /// selected target is the start point, so targets before it are not published in this run.
        /// </summary>
        private async void PublishButton_Click(object sender, RoutedEventArgs e)
        {
            if (_publishing)
                return;

            if (TargetsComboBox.SelectedIndex < 0)
            {
                MessageBox.Show(
                    "اختر هدفًا أولًا.",
                    "نشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var rotatePosts = IsRotatePostsMode();

            if (rotatePosts)
            {
                if (_savedPosts.Count == 0)
                {
                    MessageBox.Show(
                        "أضف منشورًا محفوظًا واحدًا على الأقل لاستخدام وضع التبديل.",
                        "نشر",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(GetFixedPostText()))
            {
                MessageBox.Show(
                    "اكتب نص المنشور أو اختر منشورًا محفوظًا أولًا.",
                    "نشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!_session.IsReady)
            {
                MessageBox.Show(
                    "جلسة Facebook غير جاهزة.\nافتح الحساب من النافذة الرئيسية أولًا.",
                    "نشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (_targets.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد أهداف محفوظة.",
                    "نشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var account = _session.CurrentAccount;

            if (account == null)
            {
                MessageBox.Show(
                    "لا يوجد حساب Facebook حالي.",
                    "نشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Allows one live run per window. A current task that is running, paused or waiting to
            // resume blocks a new one, so the user must resume or cancel it instead. A task in any
            // other state does not block.
            if (!string.IsNullOrWhiteSpace(_currentTaskId))
            {
                var currentTask = _taskManager.Get(_currentTaskId);

                if (currentTask != null &&
                    (currentTask.Status == FacebookTaskStatus.Running ||
                     currentTask.Status == FacebookTaskStatus.Paused ||
                     currentTask.Status == FacebookTaskStatus.ResumePending))
                {
                    MessageBox.Show(
                        "يوجد بالفعل Task للنشر لهذا التشغيل.\n\nاستخدم الاستكمال أو الإلغاء بدل إنشاء Task جديدة.",
                        "النشر",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            var selectedIndex = TargetsComboBox.SelectedIndex;
            var interval = GetSelectedIntervalSeconds();
            var random = RandomIntervalCheckBox.IsChecked == true;
            var imagePaths = GetCurrentImagePaths();

            FacebookTaskState taskState;

            // Set before the task is created, so a second click while it is created and updated
            // returns at the check above.
            _publishing = true;

            try
            {
                taskState = await _taskManager.CreateAsync(
                    FacebookTaskType.Publish,
                    account,
                    "Facebook Publishing",
                    "نشر منشور على أهداف Facebook");

                _currentTaskId = taskState.TaskId;
                _currentTaskState = taskState;

                // Data holds everything the worker needs, as strings. TargetIndex is the next
                // target to publish and moves forward as the loop runs. StartedTargetIndex stays
                // fixed and anchors both progress counting and post rotation.
                taskState.Data["TargetIndex"] = selectedIndex.ToString();
                taskState.Data["StartedTargetIndex"] = selectedIndex.ToString();
                // bool.ToString writes "True" or "False", which GetBoolFromTaskData reads back
                // with bool.TryParse.
                taskState.Data["RotatePosts"] = rotatePosts.ToString();
                taskState.Data["IntervalSeconds"] = interval.ToString();
                taskState.Data["RandomInterval"] = random.ToString();

                // The fixed text follows GetFixedPostText's precedence, while the link is copied
                // from LinkTextBox as it stands. In rotate mode the worker ignores both.
                taskState.Data["PostText"] = GetFixedPostText();
                taskState.Data["Link"] = LinkTextBox.Text?.Trim() ?? "";

                // Paths are stored as chosen, empty slots included; GetTaskImagePaths filters them
                // at publish time.
                taskState.Data["Image1"] = _image1Path;
                taskState.Data["Image2"] = _image2Path;
                taskState.Data["Image3"] = _image3Path;

                // Counts only the targets from the start index to the end of the list. Example: 10
                // targets starting at index 3 gives 7.
                taskState.TotalCount = Math.Max(0, _targets.Count - selectedIndex);
                taskState.ProcessedCount = 0;
                taskState.SuccessCount = 0;
                taskState.FailedCount = 0;
                taskState.CurrentStep = "Starting";
                taskState.CurrentUrl = selectedIndex >= 0 && selectedIndex < _targets.Count
                    ? _targets[selectedIndex].Url
                    : "";
                taskState.LastMessage = "🚀 جاري بدء عملية النشر.";
                taskState.AutoResume = true;

                // The same values are written through UpdateAsync so the manager's stored record
                // matches the local taskState, whether or not they are the same object. Any
                // failure in creating or updating the task stops here, before publishing starts.
                await _taskManager.UpdateAsync(taskState.TaskId, current =>
                {
                    current.Data = taskState.Data;
                    current.TotalCount = taskState.TotalCount;
                    current.ProcessedCount = taskState.ProcessedCount;
                    current.SuccessCount = taskState.SuccessCount;
                    current.FailedCount = taskState.FailedCount;
                    current.CurrentStep = taskState.CurrentStep;
                    current.CurrentUrl = taskState.CurrentUrl;
                    current.LastMessage = taskState.LastMessage;
                    current.AutoResume = true;
                });
            }
            catch (Exception ex)
            {
                _publishing = false;
                MessageBox.Show(
                    "تعذر إنشاء مهمة النشر.\n\n" + ex.Message,
                    "النشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The button is disabled before StartAsync so a second click cannot start a parallel
            // run. It is re-enabled if starting returns false or throws.
            _publishing = true;
            PublishButton.IsEnabled = false;
            StatusText.Text = "🚀 جاري بدء عملية النشر...";

            try
            {
                // The task manager calls ExecutePublishingTaskAsync as the worker, passing it the
                // pause controller and cancellation token.
                var started = await _taskManager.StartAsync(taskState.TaskId, ExecutePublishingTaskAsync);

                if (!started)
                {
                    _publishing = false;
                    PublishButton.IsEnabled = true;
                    StatusText.Text = "❌ تعذر تشغيل مهمة النشر.";
                }
            }
            catch (Exception ex)
            {
                _publishing = false;
                PublishButton.IsEnabled = true;
                DebugLog("Start publish task ERROR: " + ex);
                MessageBox.Show(
                    ex.Message,
                    "تشغيل مهمة النشر",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Worker entry point for both StartAsync and ResumeAsync. It posts the loop to this
        /// window's Dispatcher because the loop reads and sets WPF controls, such as
        /// TargetsComboBox, that only the UI thread may touch. InvokeAsync with an async lambda
        /// yields a task of a task, so it is awaited twice to wait for the whole loop.
        /// </summary>
        private async Task ExecutePublishingTaskAsync(
            FacebookTaskState state,
            PauseController pauseController,
            CancellationToken cancellationToken)
        {
            await await Dispatcher.InvokeAsync(async () =>
            {
                await ExecutePublishingLoopAsync(
                    state,
                    pauseController,
                    cancellationToken);
            });
        }

        /// <summary>
        /// Publishes to each target from the stored TargetIndex to the end of _targets and saves
        /// progress after every target, so a resume continues at the next one. Pause and
        /// cancellation are checked before each target and before each wait. A target that fails is
        /// counted and skipped. Cancellation, or an error outside a target's publish, is recorded
        /// in the task and rethrown.
        /// </summary>
        private async Task ExecutePublishingLoopAsync(FacebookTaskState state, PauseController pauseController, CancellationToken cancellationToken)
        {
            // A missing or unparsable TargetIndex counts as 0, and a negative one is raised to 0.
            int startIndex = GetIntFromTaskData(state, "TargetIndex", 0);

            if (startIndex < 0)
                startIndex = 0;

            // Nothing is left to publish, for example when a task is resumed after its last target
            // was saved. The task is marked completed without publishing.
            if (startIndex >= _targets.Count)
            {
                state.ProcessedCount = state.TotalCount;
                state.CurrentStep = "Completed";
                state.LastMessage = "✅ لا توجد أهداف متبقية.";

                await _taskManager.UpdateAsync(state.TaskId, current =>
                {
                    current.ProcessedCount = current.TotalCount;
                    current.CurrentStep = "Completed";
                    current.LastMessage = state.LastMessage;
                });

                return;
            }

            // Falls back to the start index when StartedTargetIndex is absent. total is the run's
            // full size from the original start, so progress stays correct after a resume.
            // Example: a run started at 3 with 10 targets has total 7, even when a resume begins
            // at 6.
            int storedStartedIndex = GetIntFromTaskData(state, "StartedTargetIndex", startIndex);
            int total = Math.Max(0, _targets.Count - storedStartedIndex);

            // Counts continue from the stored totals, so a resumed run adds to its earlier
            // successes and failures.
            int publishedCount = state.SuccessCount;
            int failedCount = state.FailedCount;

            try
            {
                for (int i = startIndex; i < _targets.Count; i++)
                {
                    // Cancel and pause are checked before touching the next target; a pause holds
                    // here until resumed.
                    cancellationToken.ThrowIfCancellationRequested();
                    await pauseController.WaitIfPausedAsync(cancellationToken);

                    var target = _targets[i];
                    var targetUrl = target.Url ?? "";

                    state.CurrentStep = "Publishing";
                    state.CurrentUrl = targetUrl;
                    state.LastMessage = $"🚀 جاري النشر على: {target.Name}";
                    // TargetIndex is first set to i, so a stop during this target's publish
                    // resumes by retrying the same target.
                    state.Data["TargetIndex"] = i.ToString();

                    await _taskManager.UpdateAsync(state.TaskId, current =>
                    {
                        current.CurrentStep = "Publishing";
                        current.CurrentUrl = targetUrl;
                        current.Data["TargetIndex"] = i.ToString();
                        current.LastMessage = $"🚀 جاري النشر على: {target.Name}";
                    });

                    // Moves the visible selection to the target being published, one of the
                    // control accesses that require the UI thread.
                    TargetsComboBox.SelectedIndex = i;

                    UpdateStatusSafe(
                        $"🚀 جاري النشر على:{Environment.NewLine}" +
                        $"{target.Name}{Environment.NewLine}" +
                        $"({i + 1} من {_targets.Count})");

                    bool ok = false;

                    try
                    {
                        // Text and link come from the task's Data or from rotation, not from the
                        // current form, so edits made during a run do not change what is posted.
                        var postText = GetTaskPostText(i, storedStartedIndex, state);
                        var link = GetTaskLink(i, storedStartedIndex, state);

                        // An empty post counts as a failure, and the target is skipped without
                        // calling the publisher.
                        if (string.IsNullOrWhiteSpace(postText))
                        {
                            failedCount++;
                            DebugLog("⚠️ تم تخطي الهدف لأن المنشور فارغ: " + target.Name);
                        }
                        else
                        {
                            // Passes the image list, rebuilt from Data for each target, plus a
                            // progress callback that adds the target name and position, and the
                            // pause controller and token. A false result counts as a failure.
                            ok = await _publisher.PublishAsync(
                                target.Url,
                                postText,
                                link,
                                GetTaskImagePaths(state),
                                status =>
                                {
                                    UpdateStatusSafe(
                                        status +
                                        Environment.NewLine +
                                        $"الهدف: {target.Name}" +
                                        Environment.NewLine +
                                        $"({i + 1} من {_targets.Count})");
                                }, pauseController,
                                    cancellationToken);

                            if (ok)
                            {
                                publishedCount++;
                                DebugLog("✅ تم النشر بنجاح: " + target.Name);
                            }
                            else
                            {
                                failedCount++;
                                DebugLog("⚠️ Facebook لم يؤكد نجاح الهدف: " + target.Name);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation must escape this per-target catch so the whole run stops,
                        // instead of moving on to the next target.
                        throw;
                    }
                    catch (Exception exTarget)
                    {
                        // Any other exception is logged, shown in the status line and counted as a
                        // failure, and the loop moves on.
                        failedCount++;

                        DebugLog("⚠️ تم تجاهل الهدف بسبب خطأ.");
                        DebugLog("Target: " + target.Name);
                        DebugLog("URL: " + targetUrl);
                        DebugLog("Exception: " + exTarget);

                        UpdateStatusSafe(
                            "⚠️ تم تجاهل الهدف:" +
                            Environment.NewLine +
                            target.Name +
                            Environment.NewLine +
                            "جاري الانتقال للهدف التالي...");
                    }

                    // Progress counts from the original start and is capped at total. Example: a
                    // run started at 3, now at i = 5, has processed 3.
                    int processedInWorker = i - storedStartedIndex + 1;
                    state.ProcessedCount = Math.Max(0, Math.Min(processedInWorker, total));
                    state.SuccessCount = publishedCount;
                    state.FailedCount = failedCount;
                    // TargetIndex now points past this target, so a resume after this save begins
                    // at the next one. LastProcessedTargetIndex records the target just finished.
                    state.Data["TargetIndex"] = (i + 1).ToString();
                    state.Data["LastProcessedTargetIndex"] = i.ToString();
                    state.CurrentStep = "Progress";
                    state.CurrentUrl = targetUrl;
                    state.LastMessage = ok
                        ? $"✅ تم النشر بنجاح: {target.Name}"
                        : $"⚠️ تم تخطي: {target.Name}";

                    await _taskManager.UpdateAsync(state.TaskId, current =>
                    {
                        current.ProcessedCount = state.ProcessedCount;
                        current.SuccessCount = state.SuccessCount;
                        current.FailedCount = state.FailedCount;
                        current.Data["TargetIndex"] = state.Data["TargetIndex"];
                        current.Data["LastProcessedTargetIndex"] = state.Data["LastProcessedTargetIndex"];
                        current.CurrentStep = state.CurrentStep;
                        current.CurrentUrl = state.CurrentUrl;
                        current.LastMessage = state.LastMessage;
                    });

                    // There is no wait after the last target. The interval is drawn again for each
                    // gap, so with random intervals every gap can differ.
                    if (i < _targets.Count - 1)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await pauseController.WaitIfPausedAsync(cancellationToken);

                        var waitSeconds = GetTaskInterval(state);
                        state.CurrentStep = "Waiting";
                        state.LastMessage = $"⏳ انتظار {FormatDuration(waitSeconds)} قبل المنشور التالي.";

                        await _taskManager.UpdateAsync(state.TaskId, current =>
                        {
                            current.CurrentStep = "Waiting";
                            current.LastMessage = state.LastMessage;
                        });

                        // i + 2 is the one-based position of the next target: after index 0, the
                        // next shown is 2.
                        await WaitBetweenPostsAsync(
                            waitSeconds,
                            i + 2,
                            _targets.Count,
                            pauseController,
                            cancellationToken,
                            state);
                    }
                }


                // Reaching here means every remaining target was tried. TargetIndex is set to the
                // target count, so a later resume of this task finds nothing left.
                state.ProcessedCount = total;
                state.SuccessCount = publishedCount;
                state.FailedCount = failedCount;
                state.CurrentStep = "Completed";
                state.LastMessage = "✅ انتهى النشر.";
                await _taskManager.UpdateAsync(state.TaskId, current =>
                {
                    current.ProcessedCount = total;
                    current.SuccessCount = publishedCount;
                    current.FailedCount = failedCount;
                    current.CurrentStep = "Completed";
                    current.LastMessage = "✅ انتهى النشر.";
                    current.Data["TargetIndex"] = _targets.Count.ToString();
                });
                UpdateStatusSafe(
                    "✅ انتهى النشر" +
                    Environment.NewLine +
                    "نجاح: " + publishedCount +
                    Environment.NewLine +
                    "فشل/تخطي: " + failedCount);

                if (!_windowClosing)
                {
                    // نعرض الرسالة فقط لو النافذة لم يتم إغلاقها
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            // نتأكد مرة أخرى قبل العرض لأن الإغلاق قد يحدث أثناء انتظار انتهاء العملية
                            if (!_windowClosing)
                            {
                                MessageBox.Show(
                                    "انتهت عملية النشر.\n\n" +
                                    "تم النشر بنجاح على: " + publishedCount + " هدف.\n\n" +
                                    "تم تخطي/فشل: " + failedCount + " هدف.",
                                    "النشر",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }
                        }
                        catch
                        {
                            // لا نوقف إغلاق التطبيق بسبب خطأ في عرض الرسالة
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as a step and rethrown, so the task manager sees the
                // run end by cancellation.
                state.CurrentStep = "Cancelled";
                state.LastMessage = "■ تم إلغاء مهمة النشر.";

                await _taskManager.UpdateAsync(state.TaskId, current =>
                {
                    current.CurrentStep = "Cancelled";
                    current.LastMessage = "■ تم إلغاء مهمة النشر.";
                });

                UpdateStatusSafe("■ تم إلغاء النشر.");
                throw;
            }
            catch (Exception ex)
            {
                // The full exception text goes into LastError before the exception is rethrown.
                state.CurrentStep = "Failed";
                state.LastError = ex.ToString();
                state.LastMessage = "❌ حدث خطأ في مهمة النشر.";

                await _taskManager.UpdateAsync(state.TaskId, current =>
                {
                    current.CurrentStep = "Failed";
                    current.LastError = state.LastError;
                    current.LastMessage = state.LastMessage;
                });

                DebugLog("ExecutePublishingLoopAsync ERROR: " + ex);

                throw;
            }
            finally
            {
                // إذا تم إغلاق النافذة أثناء النشر (_windowClosing = true)
                // فهذا يعني أن الـDispatcher/UI أصبح غير صالح ولا ينبغي لمس عناصر الواجهة.
                // لذلك نعيد ضبط حالة النشر ونزر النشر فقط إذا كانت النافذة ما زالت مفتوحة.
                if (!_windowClosing)
                {
                    _publishing = false;

                    try
                    {
                        PublishButton.IsEnabled = true;
                    }
                    catch
                    {
                        // لا نوقف إغلاق التطبيق حتى لو تغيرت واجهة النافذة في آخر لحظة.
                    }
                }
            }
        }
        /// <summary>
        /// Counts down one second at a time, so a pause or cancel takes effect within about a
        /// second and the status shows the time left. Time spent paused does not count, because
        /// remaining drops only after a finished one-second delay. Example: a 120-second wait runs
        /// about 120 rounds, each writing the step and message to the manager.
        /// </summary>
        private async Task WaitBetweenPostsAsync(
            int seconds,
            int nextIndex,
            int totalTargets,
            PauseController pauseController,
            CancellationToken cancellationToken,
            FacebookTaskState state)
        {
            // A zero or negative interval means no wait at all.
            if (seconds <= 0)
                return;

            var remaining = seconds;

            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await pauseController.WaitIfPausedAsync(cancellationToken);

                state.CurrentStep = "Waiting";
                state.LastMessage = $"⏳ انتظار {FormatDuration(remaining)} قبل المنشور التالي...";

                if (_taskManager != null)
                {
                    await _taskManager.UpdateAsync(state.TaskId, current =>
                    {
                        current.CurrentStep = "Waiting";
                        current.LastMessage = state.LastMessage;
                    });
                }

                UpdateStatusSafe(
                    $"⏳ انتظار {FormatDuration(remaining)} قبل المنشور التالي..." +
                    Environment.NewLine +
                    $"التالي: {nextIndex} من {totalTargets}");

                // Passing the token makes the delay throw on cancel, ending the wait at once.
                await Task.Delay(1000, cancellationToken);
                remaining--;
            }
        }

        /// <summary>
        /// Task-side version of GetPostTextForTarget. Fixed mode returns the stored PostText and
        /// falls back to the form only when that key is absent. Rotate mode reads the current
        /// saved-post list, because Data holds no copy of it, and clamps a negative offset to 0.
        /// Example: three posts, a run started at 2, target 7 gives offset 5 and post index 2.
        /// </summary>
        private string GetTaskPostText(int targetIndex, int startTargetIndex, FacebookTaskState state)
        {
            if (!GetBoolFromTaskData(state, "RotatePosts", false))
            {
                if (state.Data.TryGetValue("PostText", out var text))
                    return text?.Trim() ?? "";

                return GetFixedPostText();
            }

            if (_savedPosts.Count == 0)
                return "";

            var relativeIndex = targetIndex - startTargetIndex;
            if (relativeIndex < 0)
                relativeIndex = 0;

            var postIndex = relativeIndex % _savedPosts.Count;
            return _savedPosts[postIndex].Text?.Trim() ?? "";
        }

        /// <summary>
        /// Same rules as GetTaskPostText but for the link, so in rotate mode the text and link
        /// always come from the same saved post.
        /// </summary>
        private string GetTaskLink(int targetIndex, int startTargetIndex, FacebookTaskState state)
        {
            if (!GetBoolFromTaskData(state, "RotatePosts", false))
            {
                if (state.Data.TryGetValue("Link", out var link))
                    return link?.Trim() ?? "";

                return LinkTextBox.Text?.Trim() ?? "";
            }

            if (_savedPosts.Count == 0)
                return "";

            var relativeIndex = targetIndex - startTargetIndex;
            if (relativeIndex < 0)
                relativeIndex = 0;

            var postIndex = relativeIndex % _savedPosts.Count;
            return _savedPosts[postIndex].Link?.Trim() ?? "";
        }

        /// <summary>
        /// Rebuilds the image list from Data on every call. Slots that are empty, point to missing
        /// files or repeat an earlier path are dropped, and the order follows slots one to three.
        /// </summary>
        private List<string> GetTaskImagePaths(FacebookTaskState state)
        {
            var images = new List<string>();

            var image1 = GetStringFromTaskData(state, "Image1", "");
            var image2 = GetStringFromTaskData(state, "Image2", "");
            var image3 = GetStringFromTaskData(state, "Image3", "");

            AddImageIfValid(images, image1);
            AddImageIfValid(images, image2);
            AddImageIfValid(images, image3);

            return images;
        }

        /// <summary>
        /// Example: the same file picked in slots one and three, differing only in letter case, is
        /// added once.
        /// </summary>
        private static void AddImageIfValid(List<string> images, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!File.Exists(path))
                return;

            if (!images.Contains(path, StringComparer.OrdinalIgnoreCase))
                images.Add(path);
        }

        /// <summary>
        /// Same filtering as GetTaskImagePaths, applied to the paths currently chosen in the form.
        /// </summary>
        private List<string> GetCurrentImagePaths()
        {
            var images = new List<string>();
            AddImageIfValid(images, _image1Path);
            AddImageIfValid(images, _image2Path);
            AddImageIfValid(images, _image3Path);
            return images;
        }

        /// <summary>
        /// Same rule as GetNextIntervalSeconds, but read from Data. A missing value is treated as
        /// 30, and anything below 30 is raised to 30.
        /// </summary>
        private int GetTaskInterval(FacebookTaskState state)
        {
            var selectedSeconds = GetIntFromTaskData(state, "IntervalSeconds", 30);
            selectedSeconds = Math.Max(30, selectedSeconds);

            if (!GetBoolFromTaskData(state, "RandomInterval", false))
                return selectedSeconds;

            if (selectedSeconds <= 30)
                return 30;

            return _random.Next(30, selectedSeconds + 1);
        }

        /// <summary>
        /// Shared Data parsing. A null dictionary, blank key, missing key or unparsable value all
        /// return defaultValue.
        /// </summary>
        private static int GetIntFromTaskData(FacebookTaskState state, string key, int defaultValue)
        {
            if (state.Data == null || string.IsNullOrWhiteSpace(key))
                return defaultValue;

            return state.Data.TryGetValue(key, out var value) && int.TryParse(value, out var number)
                ? number
                : defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any letter case; anything else returns
        /// defaultValue.
        /// </summary>
        private static bool GetBoolFromTaskData(FacebookTaskState state, string key, bool defaultValue)
        {
            if (state.Data == null || string.IsNullOrWhiteSpace(key))
                return defaultValue;

            return state.Data.TryGetValue(key, out var value) && bool.TryParse(value, out var boolean)
                ? boolean
                : defaultValue;
        }

        /// <summary>
        /// Returns the stored string, or defaultValue when the key is absent or its value is null.
        /// </summary>
        private static string GetStringFromTaskData(FacebookTaskState state, string key, string defaultValue)
        {
            if (state.Data == null || string.IsNullOrWhiteSpace(key))
                return defaultValue;

            return state.Data.TryGetValue(key, out var value)
                ? value ?? defaultValue
                : defaultValue;
        }

        /// <summary>
        /// Finds the current account's publish task that is waiting to resume, paused or running,
        /// taking the first match in GetByAccount's order. A match becomes the window's current
        /// task and its settings are shown in the form, but it is not restarted here. With no
        /// account or no match, nothing changes. Errors are only logged so loading continues.
        /// </summary>
        private void TryRestoreLastPublishTask()
        {
            try
            {
                var account = _session.CurrentAccount;

                if (account == null)
                    return;

                var tasks = _taskManager.GetByAccount(account.Id);

                FacebookTaskState? publishTask = null;

                foreach (var task in tasks)
                {
                    if (task.Type != FacebookTaskType.Publish)
                        continue;

                    if (task.Status == FacebookTaskStatus.ResumePending ||
                        task.Status == FacebookTaskStatus.Paused ||
                        task.Status == FacebookTaskStatus.Running)
                    {
                        publishTask = task;
                        break;
                    }
                }

                if (publishTask == null)
                    return;

                _currentTaskId = publishTask.TaskId;
                _currentTaskState = publishTask;

                RestoreTaskUiFromState(publishTask);

                StatusText.Text =
                    publishTask.Status == FacebookTaskStatus.Paused
                        ? "⏸ توجد مهمة نشر متوقفة مؤقتًا."
                        : "🔄 توجد مهمة نشر محفوظة وجاهزة للاستكمال.";
            }
            catch (Exception ex)
            {
                DebugLog("TryRestoreLastPublishTask ERROR: " + ex);
            }
        }

        /// <summary>
        /// Puts a task's text, link, images and next target back into the form. Empty stored text
        /// leaves the editor alone, but the link box is always overwritten, even with "". The
        /// target is selected only if TargetIndex is within the combo, so an index equal to the
        /// target count selects nothing.
        /// </summary>
        private void RestoreTaskUiFromState(FacebookTaskState state)
        {
            try
            {
                var postText = GetStringFromTaskData(state, "PostText", "");
                var link = GetStringFromTaskData(state, "Link", "");

                if (!string.IsNullOrWhiteSpace(postText))
                    PostTextBox.Text = postText;

                LinkTextBox.Text = link;

                var image1 = GetStringFromTaskData(state, "Image1", "");
                var image2 = GetStringFromTaskData(state, "Image2", "");
                var image3 = GetStringFromTaskData(state, "Image3", "");

                RestoreImage(1, image1);
                RestoreImage(2, image2);
                RestoreImage(3, image3);

                var targetIndex = GetIntFromTaskData(state, "TargetIndex", 0);

                if (targetIndex >= 0 && targetIndex < TargetsComboBox.Items.Count)
                    TargetsComboBox.SelectedIndex = targetIndex;
            }
            catch (Exception ex)
            {
                DebugLog("RestoreTaskUiFromState ERROR: " + ex);
            }
        }

        /// <summary>
        /// Works like PickImage without the dialog. A blank or missing path leaves the slot as it
        /// is, and a load failure is logged rather than shown. An imageNumber outside 1 to 3 loads
        /// the bitmap but stores it nowhere.
        /// </summary>
        private void RestoreImage(int imageNumber, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!File.Exists(path))
                return;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                switch (imageNumber)
                {
                    case 1:
                        _image1Path = path;
                        Image1Preview.Source = bitmap;
                        Image1NameText.Text = Path.GetFileName(path);
                        break;

                    case 2:
                        _image2Path = path;
                        Image2Preview.Source = bitmap;
                        Image2NameText.Text = Path.GetFileName(path);
                        break;

                    case 3:
                        _image3Path = path;
                        Image3Preview.Source = bitmap;
                        Image3NameText.Text = Path.GetFileName(path);
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugLog("RestoreImage ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Each public control method returns false when no task id is set, and otherwise returns
        /// the manager's result.
        /// </summary>
        public async Task<bool> PauseCurrentTaskAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentTaskId))
                return false;

            var result = await _taskManager.PauseAsync(_currentTaskId);

            if (result)
                UpdateStatusSafe("⏸ تم إيقاف النشر مؤقتًا.");

            return result;
        }

        /// <summary>
        /// Reads the latest state, then resumes with the same worker, which continues from the
        /// saved TargetIndex. The window is marked as publishing only if the manager accepts the
        /// resume.
        /// </summary>
        public async Task<bool> ResumeCurrentTaskAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentTaskId))
                return false;

            var state = _taskManager.Get(_currentTaskId);

            if (state == null)
                return false;

            _currentTaskState = state;

            var result = await _taskManager.ResumeAsync(
                _currentTaskId,
                ExecutePublishingTaskAsync);

            if (result)
            {
                _publishing = true;
                PublishButton.IsEnabled = false;
                UpdateStatusSafe("▶ تم استكمال النشر.");
            }

            return result;
        }

        /// <summary>
        /// After a successful cancel, the Publish button is enabled again and the status line says
        /// so. The task id is kept.
        /// </summary>
        public async Task<bool> CancelCurrentTaskAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentTaskId))
                return false;

            var result = await _taskManager.CancelAsync(_currentTaskId);

            if (result)
            {
                _publishing = false;
                PublishButton.IsEnabled = true;
                UpdateStatusSafe("■ تم إلغاء النشر.");
            }

            return result;
        }

        /// <summary>
        /// Returns the manager's current record, not the cached _currentTaskState.
        /// </summary>
        public FacebookTaskState? GetCurrentTask()
        {
            if (string.IsNullOrWhiteSpace(_currentTaskId))
                return null;

            return _taskManager.Get(_currentTaskId);
        }

        /// <summary>
        /// Reacts only to the window's own task, matched by id ignoring case. The status line is
        /// updated through BeginInvoke because this event may be raised off the UI thread.
        /// LastMessage is preferred, and when it is null the status becomes a short label.
        /// </summary>
        private void TaskManager_TaskChanged(FacebookTaskState state)
        {
            try
            {
                if (_windowClosing)
                    return;

                if (string.IsNullOrWhiteSpace(_currentTaskId))
                    return;

                if (!string.Equals(state.TaskId, _currentTaskId, StringComparison.OrdinalIgnoreCase))
                    return;

                _currentTaskState = state;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_windowClosing)
                            return;

                        StatusText.Text = state.LastMessage ?? GetTaskStatusText(state.Status);
                    }
                    catch
                    {
                        // لا نوقف التطبيق بسبب تحديث نص الحالة.
                    }
                }));
            }
            catch
            {
                // منع أي استثناء داخل Event في الخلفية.
            }
        }

        /// <summary>
        /// Maps a task status to an Arabic label; an unlisted value shows the enum name.
        /// </summary>
        private static string GetTaskStatusText(FacebookTaskStatus status)
        {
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

        /// <summary>
        /// Sets StatusText from any thread: directly when already on the UI thread, otherwise
        /// queued with BeginInvoke without waiting. Both paths stop once the window is closing, and
        /// any exception is swallowed.
        /// </summary>
        private void UpdateStatusSafe(string message)
        {
            try
            {
                if (_windowClosing)
                    return;

                if (Dispatcher.CheckAccess())
                {
                    StatusText.Text = message;
                    return;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!_windowClosing)
                            StatusText.Text = message;
                    }
                    catch
                    {
                        // لا نوقف إغلاق التطبيق بسبب تحديث نص الحالة.
                    }
                }));
            }
            catch
            {
                // لا نوقف إغلاق التطبيق.
            }
        }



        /// <summary>
        /// Pauses a running task first so it is saved as paused, then closes. The click is ignored
        /// while the Closing handler's own pause is under way.
        /// </summary>
        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_closePauseStarted)
                return;

            await PauseBeforeCloseAsync();
            Close();
        }

        /// <summary>
        /// Closing cannot be awaited, so when a task is running the close is cancelled, the pause
        /// is awaited, and Close is called again. _closePauseStarted lets that second Closing pass
        /// straight through. _windowClosing is set before it, so the loop and status updates stop
        /// touching the UI. When nothing is running, the window closes at once.
        /// </summary>
        private async void FacebookPublisherWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closePauseStarted)
                return;

            if (!IsCurrentTaskRunning())
                return;

            e.Cancel = true;
            _closePauseStarted = true;

            await PauseBeforeCloseAsync();

            _windowClosing = true;
            Close();
        }

        /// <summary>
        /// Pauses only a task in the Running state; paused, finished or missing tasks are left
        /// alone. Errors are logged so closing always continues.
        /// </summary>
        private async Task PauseBeforeCloseAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_currentTaskId))
                    return;

                var state = _taskManager.Get(_currentTaskId);

                if (state == null)
                    return;

                if (state.Status == FacebookTaskStatus.Running)
                {
                    await _taskManager.PauseAsync(_currentTaskId);
                    DebugLog("Publisher window closing. Task paused and saved.");
                }
            }
            catch (Exception ex)
            {
                DebugLog("PauseBeforeCloseAsync ERROR: " + ex);
            }
        }

        /// <summary>
        /// Only Running counts here, so a paused task lets the window close without the pause step.
        /// </summary>
        private bool IsCurrentTaskRunning()
        {
            if (string.IsNullOrWhiteSpace(_currentTaskId))
                return false;

            var state = _taskManager.Get(_currentTaskId);

            if (state == null)
                return false;

            return state.Status == FacebookTaskStatus.Running;
        }

        /// <summary>
        /// Logging errors are swallowed, so a log call never breaks its caller.
        /// </summary>
        private void DebugLog(string message)
        {
            try
            {
                DebugConsole.Debug(message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unsubscribes from TaskChanged first. Then it disposes the manager and persistence, but
        /// only when this window created them; a shared manager is left running. Each step is
        /// wrapped on its own, so one failure does not skip the rest.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _taskManager.TaskChanged -= TaskManager_TaskChanged;
            }
            catch
            {
            }

            if (_localTaskPersistence != null)
            {
                try
                {
                    _taskManager.Dispose();
                }
                catch
                {
                }

                try
                {
                    _localTaskPersistence.Dispose();
                }
                catch
                {
                }
            }

            base.OnClosed(e);
        }
    }
}
