/*
 * Two-step account lookup: FindAccountAsync asks the account service for the typed username's
 * security question, then reveals the question, an answer box and the verify button.
 * VerifyAnswerButton_Click then sends the stored username with the answer for checking. Both steps
 * share _username and the _isProcessing flag, so verification always uses the name that produced
 * the shown question. All messages go through ShowError and ShowInfo.
 */
using FenbeRo.Core.Remote;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace FenbeRo.Authentication
{
    public partial class ForgotPasswordWindow : Window
    {
        private readonly ApiClient _api;

        /// <summary>
        /// Set only after a successful lookup; the verify step sends this value rather than the
        /// textbox, which may have been edited since.
        /// </summary>
        private string _username = "";
        /// <summary>
        /// True while a server call is awaited; both click paths return early while it is set, so
        /// repeat clicks start no second request.
        /// </summary>
        private bool _isProcessing;

        public ForgotPasswordWindow()
        {
            InitializeComponent();
            _api = new ApiClient();
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing)
            {
                return;
            }

            await FindAccountAsync();
        }

        private async Task FindAccountAsync()
        {
            string username = UsernameTextBox.Text.Trim();

            // Blank or whitespace-only names stop here with focus on the box and never reach the
            // server.
            if (string.IsNullOrWhiteSpace(username))
            {
                ShowError("اكتب اسم المستخدم.");
                UsernameTextBox.Focus();
                return;
            }

            try
            {
                _isProcessing = true;
                ResetButton.IsEnabled = false;
                ResetButton.Content = "جاري البحث...";

                ShowInfo("جاري البحث عن الحساب...");

                var response = await _api.GetSecurityQuestionAsync(username);

                // A failure shows the server's error text, or a fixed message when that text is
                // blank, and the answer controls stay hidden.
                if (!response.Success)
                {
                    ShowError(string.IsNullOrWhiteSpace(response.Error)
                        ? "تعذر العثور على الحساب."
                        : response.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(response.SecurityQuestion))
                {
                    ShowError("لا يوجد سؤال أمان لهذا الحساب.");
                    return;
                }

                // Reached only when both checks pass: the name is stored and the controls are
                // swapped, so the search button disappears and further clicks go to verification.
                _username = username;

                SecurityQuestionText.Text = response.SecurityQuestion;
                SecurityQuestionBorder.Visibility = Visibility.Visible;
                SecurityAnswerPanel.Visibility = Visibility.Visible;
                VerifyAnswerButton.Visibility = Visibility.Visible;
                ResetButton.Visibility = Visibility.Collapsed;

                ShowInfo("اكتب إجابة سؤال الأمان ثم اضغط تحقق.");
            }
            catch (Exception ex)
            {
                ShowError("حدث خطأ أثناء البحث:\n" + ex.Message);
            }
            finally
            {
                // Runs on every exit after the flag is set, including the early returns inside the
                // try, so the flag is always cleared; on success the restored button is already
                // collapsed.
                _isProcessing = false;
                ResetButton.IsEnabled = true;
                ResetButton.Content = "البحث عن الحساب";
            }
        }

        private async void VerifyAnswerButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing)
            {
                return;
            }

            string answer = SecurityAnswerTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(answer))
            {
                ShowError("اكتب إجابة الأمان.");
                SecurityAnswerTextBox.Focus();
                return;
            }

            try
            {
                _isProcessing = true;
                VerifyAnswerButton.IsEnabled = false;
                VerifyAnswerButton.Content = "جاري التحقق...";

                ShowInfo("جاري التحقق من الإجابة...");

                var response = await _api.VerifySecurityAnswerAsync(
                    _username,
                    answer);

                // A rejected answer leaves the answer panel shown so the user can try again.
                if (!response.Success)
                {
                    ShowError(string.IsNullOrWhiteSpace(response.Error)
                        ? "إجابة الأمان غير صحيحة."
                        : response.Error);
                    return;
                }

                ShowInfo("تم التحقق بنجاح. يمكنك الآن تغيير كلمة المرور.");
            }
            catch (Exception ex)
            {
                ShowError("حدث خطأ أثناء التحقق:\n" + ex.Message);
            }
            finally
            {
                _isProcessing = false;
                VerifyAnswerButton.IsEnabled = true;
                VerifyAnswerButton.Content = "تحقق من الإجابة";
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var loginWindow = new LoginWindow();
            // The new login window becomes the application's main window before this one closes.
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }

        /// <summary>
        /// ShowError and ShowInfo write to the same text block, so each message replaces the last;
        /// only the brush, red here and blue in ShowInfo, tells them apart.
        /// </summary>
        private void ShowError(string message)
        {
            StatusText.Foreground =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(220, 38, 38));

            StatusText.Text = message;
        }

        private void ShowInfo(string message)
        {
            StatusText.Foreground =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(37, 99, 235));

            StatusText.Text = message;
        }
    }
}
