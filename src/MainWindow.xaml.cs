/*
 * The window that opens after sign-in. Log out clears the client session, makes a new sign-in
 * window the application's main window and closes this one.
 */
using FenbeRo.Authentication;
using FenbeRo.Core.Remote;
using System.Windows;

namespace FenbeRo
{
    public partial class MainWindow : Window
    {
        private readonly ApiClient _api = new();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            _api.Logout();

            var loginWindow = new LoginWindow();
            // The new sign-in window becomes the main window first, so closing this one does not
            // shut the application down.
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }
    }
}
