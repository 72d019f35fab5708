/*
 * Creates an account. RegisterAsync collects the username, both passwords, the chosen security
 * question text and the trimmed answer. It checks them in order and stops at the first failure,
 * showing a red message and focusing that field. Only when every check passes does it call the
 * account service; on success it shows a message box and then replaces this window with a fresh
 * login window. The _isRegistering flag is checked both in the click handler and in RegisterAsync,
 * so a second click cannot start another request while one is pending.
 */
using FenbeRo.Core.Remote;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;

namespace FenbeRo.Authentication
{
    public partial class RegisterWindow : Window
    {
        private readonly ApiClient _api;
        private bool _isRegistering;
        
        public RegisterWindow()
        {
            InitializeComponent();

            _api = new ApiClient();
            // Starts with no question selected, so the user must pick one before the question
            // check passes.
            SecurityQuestionComboBox.SelectedIndex = -1;
        }

        private async void RegisterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_isRegistering)
            {
                return;
            }

            await RegisterAsync();
        }

        private async Task RegisterAsync()
        {
            if (_isRegistering)
            {
                return;
            }

            string username = UsernameTextBox.Text.Trim();
            string password = PasswordBox.Password;
            string confirmPassword = ConfirmPasswordBox.Password;

            string securityQuestion = "";

            // The question sent is the selected item's display text, not its index; with nothing
            // selected the text stays empty and fails validation below.
            if (SecurityQuestionComboBox.SelectedItem is
                ComboBoxItem selectedQuestion)
            {
                securityQuestion =
                    selectedQuestion.Content?.ToString()?.Trim() ?? "";
            }

            string securityAnswer =
                SecurityAnswerTextBox.Text.Trim();

            StatusText.Text = "";

            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("اكتب اسم المستخدم.");
                UsernameTextBox.Focus();
                return;
            }

            // Length limits apply to the trimmed name: "ab" fails at 2 characters, while names of
            // 3 to 50 characters pass.
            if (username.Length < 3)
            {
                ShowError("اسم المستخدم يجب أن يكون 3 أحرف على الأقل.");
                UsernameTextBox.Focus();
                return;
            }

            if (username.Length > 50)
            {
                ShowError("اسم المستخدم طويل جدًا.");
                UsernameTextBox.Focus();
                return;
            }

            // Only ASCII letters, digits and underscore are accepted, so "ali_99" passes while a
            // name with Arabic letters, spaces or hyphens is refused.
            if (!Regex.IsMatch(username, @"^[A-Za-z0-9_]+$"))
            {
                ShowError("اسم المستخدم يجب أن يحتوي على حروف إنجليزية وأرقام و _ فقط.");
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("اكتب كلمة المرور.");
                PasswordBox.Focus();
                return;
            }

            // The password is not trimmed; its length is counted on exactly what was typed, and
            // the confirm box must match it character for character.
            if (password.Length < 6)
            {
                ShowError("كلمة المرور يجب أن تكون 6 أحرف على الأقل.");
                PasswordBox.Focus();
                return;
            }

            if (password != confirmPassword)
            {
                ShowError("كلمتا المرور غير متطابقتين.");
                ConfirmPasswordBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(securityQuestion))
            {
                ShowError("اختر سؤال الأمان.");
                SecurityQuestionComboBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(securityAnswer))
            {
                ShowError("اكتب إجابة الأمان.");
                SecurityAnswerTextBox.Focus();
                return;
            }

            // The trimmed answer must be 2 to 255 characters long.
            if (securityAnswer.Length < 2)
            {
                ShowError("إجابة الأمان قصيرة جدًا.");
                SecurityAnswerTextBox.Focus();
                return;
            }

            if (securityAnswer.Length > 255)
            {
                ShowError("إجابة الأمان طويلة جدًا.");
                SecurityAnswerTextBox.Focus();
                return;
            }

            try
            {
                _isRegistering = true;
                RegisterButton.IsEnabled = false;
                RegisterButton.Content = "جاري إنشاء الحساب...";

                ShowStatus(
                    "جاري الاتصال بالسيرفر...",
                    Color.FromRgb(37, 99, 235));

                // Both the password and its confirmation go to the service, along with the
                // question text.
                var response = await _api.RegisterAsync(
                    username,
                    password,
                    confirmPassword,
                    securityQuestion,
                    securityAnswer);

                if (!response.Success)
                {
                    ShowError(
                        string.IsNullOrWhiteSpace(response.Error)
                        ? "تعذر إنشاء الحساب."
                        : response.Error);

                    return;
                }

                ShowStatus(
                    "تم إنشاء الحساب بنجاح.",
                    Color.FromRgb(22, 163, 74));

                // The message box is modal, so the login window opens only after the user
                // dismisses it; a blank server message falls back to a fixed text.
                WpfMessageBox.Show(
                    string.IsNullOrWhiteSpace(response.Message)
                    ? "تم إنشاء الحساب التجريبي بنجاح."
                    : response.Message,
                    "تم إنشاء الحساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                var loginWindow = new LoginWindow();
                Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                Close();
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException from the call is reported as a connection timeout; any
                // other exception shows its own message.
                ShowError("انتهت مهلة الاتصال بالسيرفر.");
            }
            catch (Exception ex)
            {
                ShowError(
                    "حدث خطأ أثناء إنشاء الحساب:\n" +
                    ex.Message);
            }
            finally
            {
                _isRegistering = false;

                // After a success this window is already closed, so the button is restored only
                // while the window is still visible.
                if (IsVisible)
                {
                    RegisterButton.IsEnabled = true;
                    RegisterButton.Content = "إنشاء الحساب";
                }
            }
        }

        private void BackButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var loginWindow = new LoginWindow();
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }

        /// <summary>
        /// ShowStatus takes any colour and is used for progress and success messages; ShowError
        /// always uses red.
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            StatusText.Foreground =
                new SolidColorBrush(color);

            StatusText.Text = message;
        }

        private void ShowError(string message)
        {
            StatusText.Foreground =
                new SolidColorBrush(
                    Color.FromRgb(220, 38, 38));

            StatusText.Text = message;
        }
    }
}
