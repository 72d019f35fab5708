/*
 * A window that pulls people from one pasted link and then works with the resulting list. The
 * constructor builds the whole layout in code and wires the buttons. Extract fills _results
 * through FacebookPeopleExtractor using the shared signed-in session, and Save and Export both
 * read that same list, so they only act on the latest extraction. The preset chosen by the caller
 * sets the window title and is passed to every extraction as the kind of people to collect. Each
 * extraction replaces _results as a whole rather than appending to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using FenbeRo.Platforms.Facebook.Models;
using FenbeRo.Platforms.Facebook.Services;
using Microsoft.Win32;

namespace FenbeRo.Platforms.Facebook.Views;

public sealed class FacebookPeopleExtractorWindow : Window
{
    private readonly FacebookSessionService _session;
    private readonly FacebookPersonStorageService _storage;
    /// <summary>
    /// Kind of people this window extracts; it is set once by the caller and sent unchanged with
    /// every extraction request.
    /// </summary>
    private readonly PersonSourceType _preset;
    private readonly TextBox _urlBox = new() { Height = 40, Padding = new Thickness(10), Width = 600 };
    /// <summary>
    /// The user types the upper limit here as free text; it is parsed and clamped only when an
    /// extraction starts.
    /// </summary>
    private readonly TextBox _maxBox = new() { Height = 40, Text = "200", Width = 80, Padding = new Thickness(10) };
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
    private readonly TextBlock _status = new() { Text = "جاهز" };
    private readonly TextBlock _count = new() { Text = "0 نتيجة" };
    /// <summary>
    /// Latest extraction, shared by the grid, Save and Export; it starts empty so both report
    /// nothing to do before the first run.
    /// </summary>
    private List<FacebookPerson> _results = [];

    public FacebookPeopleExtractorWindow(FacebookSessionService session, PersonSourceType preset)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _storage = new FacebookPersonStorageService();
        _preset = preset;

        // Preset values without their own case fall through to a generic people-extraction title.
        var title = preset switch
        {
            PersonSourceType.GroupMember => "👥 استخراج أعضاء الجروبات",
            PersonSourceType.PageFan => "⭐ استخراج معجبين الصفحات",
            PersonSourceType.Friend => "🤝 استخراج الأصدقاء",
            _ => "👥 استخراج الأشخاص"
        };

        Title = title;
        Width = 1100;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Columns are declared by hand because AutoGenerateColumns is off; each binding path must
        // match a property of FacebookPerson or its cells stay blank.
        _grid.Columns.Add(new DataGridTextColumn { Header = "الاسم", Binding = new System.Windows.Data.Binding("Name"), Width = new DataGridLength(220) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "النوع", Binding = new System.Windows.Data.Binding("SourceType"), Width = new DataGridLength(120) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "المصدر", Binding = new System.Windows.Data.Binding("SourceName"), Width = new DataGridLength(180) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "رابط البروفايل", Binding = new System.Windows.Data.Binding("ProfileUrl"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(_urlBox);
        top.Children.Add(new TextBlock { Text = "الحد الأقصى:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0) });
        top.Children.Add(_maxBox);
        top.Children.Add(MakeBtn("🎯 استخراج", Extract_Click));

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(_status);
        bottom.Children.Add(new TextBlock { Text = "   |   ", VerticalAlignment = VerticalAlignment.Center });
        bottom.Children.Add(_count);
        bottom.Children.Add(MakeBtn("💾 حفظ", Save_Click));
        bottom.Children.Add(MakeBtn("📤 تصدير CSV", Export_Click));
        bottom.Children.Add(MakeBtn("إغلاق", (s, e) => Close()));

        // The grid is added last so that, with DockPanel's default last-child fill, it takes all
        // the space between the top and bottom bars; adding it earlier would dock it instead.
        var panel = new DockPanel { Margin = new Thickness(15) };
        panel.Children.Add(top);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(bottom);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(_grid);

        Content = panel;
    }

    /// <summary>
    /// Shared button factory so every button in this window gets the same size and spacing; the
    /// handler is attached before the button is returned.
    /// </summary>
    private Button MakeBtn(string text, RoutedEventHandler handler)
    {
        var btn = new Button { Content = text, Height = 40, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(6, 0, 0, 0) };
        btn.Click += handler;
        return btn;
    }

    private async void Extract_Click(object sender, RoutedEventArgs e)
    {
        // Both checks return before the button is touched, so only a run that actually starts
        // disables it.
        var url = _urlBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show("الصق الرابط أولًا.", "استخراج", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!_session.IsReady)
        {
            MessageBox.Show("جلسة Facebook غير جاهزة.", "استخراج", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The limit is clamped to 10..2000 before it reaches the extractor, so "5" becomes 10 and
        // "5000" becomes 2000; an empty or non-numeric box keeps 200.
        if (!int.TryParse(_maxBox.Text, out var maxCount))
            maxCount = 200;
        if (maxCount < 10)
            maxCount = 10;
        if (maxCount > 2000)
            maxCount = 2000;

        try
        {
            ((Button)sender).IsEnabled = false;
            _status.Text = "جاري البدء...";

            var extractor = new FacebookPeopleExtractor(_session);
            // The callback lets the extractor write its progress messages straight into the status
            // line while the await is pending.
            _results = await extractor.ExtractFromUrlAsync(url, _preset, maxCount, s => _status.Text = s);

            // Every result gets the session's current title as its source, overwriting whatever
            // the extractor set, so all rows from one run share one source name.
            foreach (var person in _results)
                person.SourceName = _session.GetCurrentTitle();

            // The grid is pointed at the new list rather than refreshed, because _results was
            // replaced instead of changed in place.
            _grid.ItemsSource = _results;
            _count.Text = _results.Count + " نتيجة";
        }
        catch (Exception ex)
        {
            // If the extraction call itself throws, _results keeps the previous list, because the
            // assignment happens only after the await completes.
            MessageBox.Show(ex.Message, "استخراج", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ((Button)sender).IsEnabled = true;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0)
        {
            MessageBox.Show("لا توجد نتائج للحفظ.", "حفظ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The storage service receives the whole list and returns the count it reports as newly
        // saved, and both the status line and the message show that number.
        try
        {
            var saved = await _storage.SaveManyAsync(_results);
            _status.Text = $"تم حفظ {saved} شخص جديد.";
            MessageBox.Show($"تم حفظ {saved} شخص جديد.\n(المكرر تم تجاوزه)", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "حفظ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_results.Count == 0)
        {
            MessageBox.Show("لا توجد نتائج للتصدير.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The suggested file name carries a timestamp down to the second, so repeated exports
        // propose different names.
        var dialog = new SaveFileDialog
        {
            Filter = "CSV Files|*.csv",
            FileName = $"People_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog() != true)
            return;

        var sb = new StringBuilder();
        // The header order must match the fields joined below: name, profile link, type, source.
        sb.AppendLine("Name,ProfileUrl,Type,Source");

        foreach (var p in _results)
        {
            // Text fields are wrapped in quotes with inner quotes doubled, so commas or quotes
            // inside a value stay in one cell, and null becomes an empty quoted field; the type is
            // written bare.
            sb.AppendLine(string.Join(",",
                $"\"{p.Name?.Replace("\"", "\"\"") ?? ""}\"",
                $"\"{p.ProfileUrl?.Replace("\"", "\"\"") ?? ""}\"",
                p.SourceType,
                $"\"{p.SourceName?.Replace("\"", "\"\"") ?? ""}\""));
        }

        // A UTF-8 byte order mark is written so spreadsheet programs detect the encoding of
        // non-Latin names. A file that is locked or read-only is reported instead of written.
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
