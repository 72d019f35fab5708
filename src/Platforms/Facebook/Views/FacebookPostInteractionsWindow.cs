/*
 * A window that pulls a single post's reactions, comments or both through the session's embedded
 * browser and keeps them in one list. All three mode buttons call RunAsync, which builds a
 * FacebookPostInteractionsExtractor on the session's current WebView and replaces _results. Save
 * and Export then work on that latest list. Clicks are wired through two small factories, one that
 * awaits an async action and one that calls a plain action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using Microsoft.Win32;

namespace FenbeRo.Platforms.Facebook.Views;

public sealed class FacebookPostInteractionsWindow : Window
{
    private readonly FacebookSessionService _session;
    private readonly FacebookInteractionStorageService _storage;
    private readonly TextBox _urlBox = new() { Height = 40, Padding = new Thickness(8), Width = 550 };
    /// <summary>
    /// Columns are generated from the public properties of FacebookPostInteraction, so adding or
    /// renaming a property changes the table.
    /// </summary>
    private readonly DataGrid _grid = new() { AutoGenerateColumns = true, IsReadOnly = true, CanUserAddRows = false };
    private readonly TextBlock _status = new() { Text = "جاهز" };
    /// <summary>
    /// Shared by the grid, Save and Export; each run replaces it and never appends to it.
    /// </summary>
    private List<FacebookPostInteraction> _results = [];
    /// <summary>
    /// True while a run drives the browser, so a mode button clicked meanwhile does nothing.
    /// </summary>
    private bool _running;

    public FacebookPostInteractionsWindow(FacebookSessionService session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _storage = new FacebookInteractionStorageService();

        Title = "استخراج التفاعلات والتعليقات";
        Width = 1000;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(_urlBox);
        _urlBox.ToolTip = "الصق رابط المنشور";

        // The mode strings must match the cases in RunAsync; "all" has no case of its own and
        // takes the default branch.
        top.Children.Add(MakeBtnAsync("🎯 الكل", async () => await RunAsync("all")));
        top.Children.Add(MakeBtnAsync("💬 تعليقات", async () => await RunAsync("comments")));
        top.Children.Add(MakeBtnAsync("❤ إعجابات", async () => await RunAsync("reactions")));

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(_status);
        // Saves the whole current list; before any run this is the empty list, and the count the
        // storage service returns is still reported.
        bottom.Children.Add(MakeBtnAsync("💾 حفظ", async () =>
        {
            try
            {
                var saved = await _storage.SaveManyAsync(_results);
                _status.Text = $"تم حفظ {saved} عميل جديد.";
                MessageBox.Show($"تم حفظ {saved} عميل جديد.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "حفظ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }));
        bottom.Children.Add(MakeBtnAction("📤 تصدير CSV", () => Export()));
        bottom.Children.Add(MakeBtnAction("إغلاق", () => Close()));

        var panel = new DockPanel { Margin = new Thickness(15) };
        panel.Children.Add(top);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(bottom);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(_grid);

        Content = panel;
    }

    /// <summary>
    /// Wraps an async action as a click handler; the action is awaited inside the handler, so code
    /// after its awaits resumes on the UI thread and can update controls.
    /// </summary>
    private Button MakeBtnAsync(string text, Func<Task> action)
    {
        var btn = new Button { Content = text, Height = 38, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0) };
        btn.Click += async (s, e) => await action();
        return btn;
    }

    private Button MakeBtnAction(string text, Action action)
    {
        var btn = new Button { Content = text, Height = 38, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0) };
        btn.Click += (s, e) => action();
        return btn;
    }

    private async Task RunAsync(string mode)
    {
        var url = _urlBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("الصق رابط المنشور أولًا.", "استخراج", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Both checks must pass before an extractor is built, because the extractor is handed the
        // session's WebView directly.
        if (!_session.IsReady || _session.CurrentWebView == null)
        {
            MessageBox.Show("الجلسة غير جاهزة.", "استخراج", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_running)
            return;

        _running = true;
        _status.Text = "جاري الاستخراج...";

        try
        {
            var extractor = new FacebookPostInteractionsExtractor(_session.CurrentWebView);

            // Without a current account, the id and name fall back to empty strings, which are
            // still passed to the extractor.
            var accountId = _session.CurrentAccount?.Id ?? "";
            var accountName = _session.CurrentAccount?.Name ?? "";

            // Each mode has its own upper limit: 200 for comments only, and 500 for reactions only
            // and for everything together.
            _results = mode switch
            {
                "comments" => await extractor.ExtractCommentsOnlyAsync(url, accountId, accountName, 200),
                "reactions" => await extractor.ExtractReactionsOnlyAsync(url, accountId, accountName, 500),
                _ => await extractor.ExtractAllAsync(url, accountId, accountName, 500)
            };

            // The grid is rebound to the new list so its generated columns show the fresh rows.
            _grid.ItemsSource = _results;
            _status.Text = $"تم استخراج {_results.Count} تفاعل.";
        }
        catch (Exception ex)
        {
            // _results keeps the previous list, because it is replaced only after the await.
            _status.Text = "فشل الاستخراج.";
            MessageBox.Show(ex.Message, "استخراج", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _running = false;
        }
    }

    private void Export()
    {
        if (_results.Count == 0)
        {
            MessageBox.Show("لا توجد نتائج.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // No file name is suggested here, so the user must type one.
        var dialog = new SaveFileDialog { Filter = "CSV|*.csv" };
        if (dialog.ShowDialog() != true)
            return;

        var sb = new StringBuilder();
        // The header order matches the joined fields: user name, type, comment text, phone number,
        // profile link.
        sb.AppendLine("Name,Type,Comment,Phone,Url");

        foreach (var r in _results)
        {
            // Name, comment and profile link are quoted with inner quotes doubled, so commas and
            // line breaks in comments stay inside one cell; type and phone are written bare.
            sb.AppendLine(string.Join(",",
                $"\"{r.UserName?.Replace("\"", "\"\"") ?? ""}\"",
                r.Type,
                $"\"{r.CommentText?.Replace("\"", "\"\"") ?? ""}\"",
                r.PhoneNumber ?? "",
                $"\"{r.UserProfileUrl?.Replace("\"", "\"\"") ?? ""}\""));
        }

        // A byte order mark is written first so spreadsheet programs read the file as UTF-8. A
        // file that is locked or read-only is reported instead of written.
        try
        {
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "تصدير", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show("تم التصدير بنجاح.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
