/*
 * Signs a user in: checks that both fields are filled, sends them to the account service, and
 * opens the main window only for a successful response whose user record exists and has status
 * active. Errors appear in ErrorText, and the login button is disabled during the call. The
 * register and forgot-password buttons hide this window and open the matching screen with this
 * window as its owner; it closes when that screen closes.
 */
using FenbeRo.Core.Remote;
using System;
using System.Windows;

namespace FenbeRo.Authentication
{
    public partial class LoginWindow : Window
    {
        private readonly ApiClient _api;

        public LoginWindow()
        {
            InitializeComponent();
            _api = new ApiClient();
        }

        private async void LoginButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            await LoginAsync();
        }

        private async Task LoginAsync()
        {
            string username = UsernameTextBox.Text.Trim();
            string password = PasswordBox.Password;
            // Clearing the old error first means each attempt shows only its own result.
            ErrorText.Text = "";

            if (string.IsNullOrWhiteSpace(username))
            {
                ErrorText.Text = "اكتب اسم المستخدم.";
                UsernameTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                ErrorText.Text = "اكتب كلمة المرور.";
                PasswordBox.Focus();
                return;
            }

            try
            {
                LoginButton.IsEnabled = false;
                LoginButton.Content = "جاري تسجيل الدخول...";

                var response = await _api.LoginAsync(username, password);

                if (!response.Success)
                {
                    ErrorText.Text = string.IsNullOrWhiteSpace(response.Error)
                        ? "بيانات الدخول غير صحيحة."
                        : response.Error;
                    return;
                }

                if (response.User == null)
                {
                    ErrorText.Text = "تم تسجيل الدخول ولكن بيانات العميل غير موجودة.";
                    return;
                }

                // The comparison ignores case, so "Active" passes; any other value, including
                // null, is refused and the client session is cleared.
                if (!string.Equals(
                    response.User.Status,
                    "active",
                    StringComparison.OrdinalIgnoreCase))
                {
                    ErrorText.Text = "حسابك غير نشط.";
                    ClientSession.Clear();
                    return;
                }

                var mainWindow = new MainWindow();

                // Made the main window before Close, so this window stops being the application's
                // main window.
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();

                Close();
            }
            catch (Exception ex)
            {
                ErrorText.Text =
                    "حدث خطأ أثناء تسجيل الدخول:\n" +
                    ex.Message;
            }
            finally
            {
                // Runs on every path, including failures and the success path after Close.
                LoginButton.IsEnabled = true;
                LoginButton.Content = "تسجيل الدخول";
            }
        }

        private void RegisterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Owner is set and this window is only hidden until the opened screen closes; the back
            // buttons on the opened screens create a fresh login window rather than reshowing
            // this one.
            var registerWindow = new RegisterWindow
            {
                Owner = this
            };

            registerWindow.Closed += (_, _) => Close();
            registerWindow.Show();
            Hide();
        }

        private void ForgotPasswordButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            var forgotPasswordWindow = new ForgotPasswordWindow
            {
                Owner = this
            };

            forgotPasswordWindow.Closed += (_, _) => Close();
            forgotPasswordWindow.Show();
            Hide();
        }
    }
}
