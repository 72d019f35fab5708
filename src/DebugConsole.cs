/*
 * Builds one diagnostic window in code and offers static logging calls that any thread can use.
 * Log, Debug, Error and Exception all pass through Write, which formats a text block, adds it to
 * PendingLogs and posts a drain of that queue to the UI dispatcher. While no window is open, the
 * drain returns early and entries stay queued until Show creates the window and FlushPendingLogs
 * appends them. Closing the window resets both fields, so the next Show builds a fresh one.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Concurrent;

namespace FenbeRo;

public static class DebugConsole
{
    /// <summary>
    /// Both fields are null whenever no window is open. CreateWindow sets them together, the Closed
    /// handler clears them together, and they are touched only on the UI thread.
    /// </summary>
    private static Window? _window;
    private static TextBox? _logBox;

    /// <summary>
    /// Does nothing when there is no WPF Application. Otherwise it runs synchronously on the UI
    /// thread and restores and activates an existing window rather than creating a second one.
    /// </summary>
    public static void Show()
    {
        if (Application.Current == null)
            return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_window != null)
            {
                if (_window.WindowState == WindowState.Minimized)
                    _window.WindowState = WindowState.Normal;

                _window.Activate();
                return;
            }

            CreateWindow();
            // Appends the entries that were queued before the window existed.
            FlushPendingLogs();
        });
    }

    private static void CreateWindow()
    {
        _logBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Padding = new Thickness(10)
        };

        var clearButton = new Button
        {
            Content = "مسح",
            Width = 90,
            Height = 32,
            Margin = new Thickness(5)
        };

        // Clearing removes only the text already shown and does not touch PendingLogs.
        clearButton.Click += (_, _) =>
        {
            _logBox?.Clear();
        };

        var copyButton = new Button
        {
            Content = "نسخ الكل",
            Width = 90,
            Height = 32,
            Margin = new Thickness(5)
        };

        copyButton.Click += (_, _) =>
        {
            if (_logBox == null)
                return;

            // Clipboard.SetText can throw when another process holds the clipboard, and the bare
            // catch keeps that from escaping the click handler.
            try
            {
                Clipboard.SetText(_logBox.Text);
            }
            catch
            {
                // تجاهل أي خطأ في النسخ
            }
        };

        var toolbar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Children =
            {
                clearButton,
                copyButton
            }
        };

        var root = new DockPanel();

        DockPanel.SetDock(toolbar, Dock.Top);

        root.Children.Add(toolbar);
        root.Children.Add(_logBox);

        _window = new Window
        {
            Title = "FenbeRo - Global Debug Console",
            Width = 900,
            Height = 650,
            MinWidth = 600,
            MinHeight = 400,
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            Content = root,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Topmost = false
        };

        // Resetting both fields lets a later Show build a new window, and until then it makes the
        // drains posted by Write return without dequeuing.
        _window.Closed += (_, _) =>
        {
            _window = null;
            _logBox = null;
        };

        // Places the window at the top-right of the work area with a 20-unit gap. For a work area
        // 1920 wide starting at 0, Left = 1920 - 900 - 20 = 1000 and Top = 20.
        var work = SystemParameters.WorkArea;

        _window.Left = work.Right - _window.Width - 20;
        _window.Top = work.Top + 20;

        _window.Show();
    }

    /// <summary>
    /// The four public calls differ only in the type label and in what fills the message and
    /// exception. The compiler fills file, line and member from the call site unless the caller
    /// passes them.
    /// </summary>
    public static void Log(
        string message,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        Write(
            "INFO",
            message,
            null,
            file,
            line,
            member);
    }

    public static void Debug(
        string message,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        Write(
            "DEBUG",
            message,
            null,
            file,
            line,
            member);
    }

    public static void Error(
        string message,
        Exception? exception = null,
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        Write(
            "ERROR",
            message,
            exception,
            file,
            line,
            member);
    }

    /// <summary>
    /// The source argument becomes the Message line, so an EXCEPTION entry shows the source text
    /// there, and the exception's own message appears below in the exception section.
    /// </summary>
    public static void Exception(
        Exception exception,
        string source = "Unknown",
        [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string member = "")
    {
        Write(
            "EXCEPTION",
            source,
            exception,
            file,
            line,
            member);
    }

    /// <summary>
    /// Builds one entry framed by separator lines. It holds a timestamp and type header, the
    /// caller's file name, line and member when a file path is present, and the message. For an
    /// exception it adds the type, the message, one level of inner exception and the stack trace.
    /// </summary>
    private static void Write(
        string type,
        string message,
        Exception? exception,
        string file,
        int line,
        string member)
    {
        var time = DateTime.Now.ToString(
            "yyyy-MM-dd HH:mm:ss.fff");

        var sb = new StringBuilder();

        sb.AppendLine();
        sb.AppendLine(
            "============================================================");

        sb.AppendLine(
            $"[{time}] [{type}]");

        if (!string.IsNullOrWhiteSpace(file))
        {
            sb.AppendLine(
                $"File   : {Path.GetFileName(file)}");

            sb.AppendLine(
                $"Line   : {line}");

            sb.AppendLine(
                $"Method : {member}");
        }

        sb.AppendLine(
            $"Message: {message}");

        if (exception is not null)
        {
            sb.AppendLine();
            sb.AppendLine(
                "---------------- EXCEPTION ----------------");

            sb.AppendLine(
                $"Type: {exception.GetType().FullName}");

            sb.AppendLine(
                $"Message: {exception.Message}");

            if (exception.InnerException is not null)
            {
                sb.AppendLine();
                sb.AppendLine("Inner Exception:");

                sb.AppendLine(
                    $"Type: {exception.InnerException.GetType().FullName}");

                sb.AppendLine(
                    $"Message: {exception.InnerException.Message}");
            }

            sb.AppendLine();
            sb.AppendLine("Stack Trace:");

            // StackTrace is null for an exception that was never thrown, which prints the
            // placeholder instead.
            sb.AppendLine(
                exception.StackTrace ?? "(no stack trace)");
        }

        sb.AppendLine(
            "============================================================");

        var text = sb.ToString();

        // Enqueuing happens before the Application check, so entries written before an Application
        // exists are kept for a later Show.
        PendingLogs.Enqueue(text);

        if (Application.Current == null)
            return;

        // BeginInvoke returns at once, so callers on other threads never wait for the UI. Each
        // posted call drains everything queued so far, so a later call may find the queue empty
        // and append nothing.
        Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (_logBox == null)
                    return;

                try
                {
                    while (
                        PendingLogs.TryDequeue(
                            out var nextText))
                    {
                        _logBox.AppendText(
                            nextText);
                    }

                    _logBox.ScrollToEnd();
                }
                catch
                {
                    // تجاهل أخطاء الكونسول
                }
            }));
    }

    /// <summary>
    /// Runs inside Show's dispatcher call. It returns without dequeuing when no text box exists.
    /// </summary>
    private static void FlushPendingLogs()
    {
        if (_logBox == null)
            return;

        while (
            PendingLogs.TryDequeue(
                out var text))
        {
            _logBox.AppendText(text);
        }

        _logBox.ScrollToEnd();
    }

    /// <summary>
    /// A thread-safe queue shared by all writers and the UI-thread drains. It holds each formatted
    /// entry until a text box exists to receive it.
    /// </summary>
    private static readonly ConcurrentQueue<string>
        PendingLogs = new();
}
