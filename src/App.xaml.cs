/*
 * Holds the signed-in session in static, process-wide properties: IsLoggedIn needs both a
 * non-blank Token and a User, and Clear resets both to null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace FenbeRo
{
    public static class AppSession
    {
        public static string? Token { get; set; }
        public static Core.Remote.ApiUser? User { get; set; }

        public static bool IsLoggedIn =>
            !string.IsNullOrWhiteSpace(Token) && User is not null;

        public static void Clear()
        {
            Token = null;
            User = null;
        }
    }
}
