/*
 * A XAML-defined window that shows each entry as a coloured paragraph in a read-only RichTextBox.
 * Each paragraph has a header with the time and call site, the source line read from disk, and the
 * message. AddLog can be called from any thread, and the Clear button removes every paragraph.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace FenbeRo;

public partial class DebugConsoleWindow : Window
{
    public DebugConsoleWindow()
    {
        InitializeComponent();

        // Positioning waits for Loaded, then moves the window to the top-right of the work area,
        // 20 units in from the right edge and the top.
        Loaded += (_, _) =>
        {
            var screen =
                SystemParameters.WorkArea;

            Left = screen.Right - Width - 20;
            Top = screen.Top + 20;
        };
    }

    public void AddLog(
        string message,
        string file,
        int line,
        string member)
    {
        // Calls from other threads re-post themselves to the UI thread and return at once, so the
        // entry is added later.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
                AddLog(message, file, line, member));

            return;
        }

        var fileName =
            Path.GetFileName(file);

        var code = "";

        try
        {
            if (!string.IsNullOrWhiteSpace(file) &&
                File.Exists(file) &&
                line > 0)
            {
                var lines =
                    File.ReadAllLines(file);

                if (line <= lines.Length)
                    code = lines[line - 1].Trim();
            }
        }
        catch
        {
            code = "[تعذر قراءة سطر الكود]";
        }

        var time =
            DateTime.Now.ToString(
                "HH:mm:ss.fff");

        // Errors are judged from the message text alone, case-insensitively. "Upload failed"
        // matches FAIL and turns both the header and the message OrangeRed.
        var isError =
            message.Contains(
                "ERROR",
                StringComparison.OrdinalIgnoreCase) ||
            message.Contains(
                "Exception",
                StringComparison.OrdinalIgnoreCase) ||
            message.Contains(
                "FAIL",
                StringComparison.OrdinalIgnoreCase);

        var paragraph =
            new Paragraph();

        paragraph.Margin =
            new Thickness(0, 0, 0, 10);

        var header =
            new Run(
                $"[{time}] {fileName}:{line} | {member}")
            {
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = isError
                    ? Brushes.OrangeRed
                    : Brushes.DeepSkyBlue
            };

        paragraph.Inlines.Add(header);
        paragraph.Inlines.Add(new LineBreak());

        var codeRun =
            new Run("CODE: " + code)
            {
                Foreground =
                    Brushes.LightGreen
            };

        paragraph.Inlines.Add(codeRun);
        paragraph.Inlines.Add(new LineBreak());

        var messageRun =
            new Run("MSG : " + message)
            {
                Foreground =
                    isError
                        ? Brushes.OrangeRed
                        : Brushes.White
            };

        paragraph.Inlines.Add(messageRun);

        DebugBox.Document.Blocks.Add(paragraph);

        DebugBox.ScrollToEnd();
    }

    private void ClearButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        DebugBox.Document.Blocks.Clear();
    }
}
