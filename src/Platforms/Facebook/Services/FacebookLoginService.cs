/*
 * Asks the active browser session whether the loaded page belongs to a signed-in user and records
 * the answer on the current account. CheckLoginStateAsync runs an inline script and returns
 * NOT_READY, LOGGED_IN, LOGGED_OUT or UNKNOWN; RefreshAccountLoginAsync calls it, stamps the
 * account and writes it back through the account storage service.
 */
using System;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services
{
    /// <summary>
    /// خدمة فحص حالة تسجيل دخول Facebook داخل الجلسة النشطة.
    /// </summary>
    public sealed class FacebookLoginService
    {
        private readonly FacebookSessionService _session;
        private readonly FacebookAccountStorageService _storage;

        public FacebookLoginService(
            FacebookSessionService session,
            FacebookAccountStorageService storage)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public async Task<string> CheckLoginStateAsync()
        {
            // NOT_READY is returned without running any script.
            if (!_session.IsReady)
            {
                return "NOT_READY";
            }

            try
            {
                var raw = await _session.ExecuteScriptAsync(BuildLoginCheckScript());

                // Surrounding double quotes are stripped, so a JSON-encoded string result compares
                // equal to the bare word such as LOGGED_IN; a null result becomes empty and then
                // UNKNOWN.
                var value = (raw ?? "")
                    .Trim('"')
                    .Trim();

                return string.IsNullOrWhiteSpace(value)
                    ? "UNKNOWN"
                    : value;
            }
            catch
            {
                // A script that throws reports UNKNOWN rather than failing the caller.
                return "UNKNOWN";
            }
        }

        public async Task<FacebookAccount?> RefreshAccountLoginAsync()
        {
            var account = _session.CurrentAccount;

            // With no current account nothing is checked or saved, and null is returned.
            if (account == null)
            {
                return null;
            }

            var state = await CheckLoginStateAsync();

            // Only an exact LOGGED_IN counts; NOT_READY, UNKNOWN and LOGGED_OUT all store false,
            // and the check time is stamped whatever the outcome.
            account.IsLoggedIn = state == "LOGGED_IN";
            account.LastLoginCheckAt = DateTime.Now;

            await _storage.UpdateAsync(account);

            return account;
        }

        private static string BuildLoginCheckScript()
        {
            // Checks run in order: a login field or login form, or a /login URL, means LOGGED_OUT
            // before any home marker is looked at; failing both, any facebook.com address counts
            // as LOGGED_IN, so UNKNOWN comes only from other sites or a thrown error.
            return """
(function() {
    try {
        var url = location.href || '';

        var loginForm = document.querySelector(
            'input[name="email"], #email, [data-testid="royal_login_button"], form[action*="login"]'
        );

        if (loginForm) return 'LOGGED_OUT';
        if (url.indexOf('/login') !== -1) return 'LOGGED_OUT';

        var home = document.querySelector(
            '[data-testid="royal_composer"], [data-testid="m_site_menu"], a[aria-label="Facebook"]'
        );

        if (home) return 'LOGGED_IN';

        if (url.indexOf('facebook.com') !== -1 && !loginForm) return 'LOGGED_IN';

        return 'UNKNOWN';
    } catch (e) {
        return 'UNKNOWN';
    }
})();
""";
        }
    }
}
