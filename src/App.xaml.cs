/*
 * Starts the program: Main runs the Velopack bootstrap first, then the WPF application, whose
 * first window is the sign-in window (App.xaml). Also holds the signed-in session in static,
 * process-wide properties: IsLoggedIn needs both a non-blank Token and a User, Set stores both,
 * and Clear resets both to null.
 */
using System.Windows;
using Velopack;

namespace FenbeRo
{
    public partial class App : Application
    {
        /// <summary>
        /// Velopack must run before anything else, so Main is written here and App.xaml is
        /// compiled as a page rather than as the application definition that would generate one.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            VelopackApp.Build().Run();

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }

    public static class ClientSession
    {
        public static string? Token { get; set; }
        public static Core.Remote.ApiUser? User { get; set; }

        public static bool IsLoggedIn =>
            !string.IsNullOrWhiteSpace(Token) && User is not null;

        public static void Set(string token, Core.Remote.ApiUser user)
        {
            Token = token;
            User = user;
        }

        public static void Clear()
        {
            Token = null;
            User = null;
        }
    }
}
