/*
 * Stand-in for the remote publishing service: its accounts and sign-in tokens, kept in memory
 * for as long as the process runs. One lock guards everything.
 */
using System.Security.Cryptography;

namespace ApiServer;

public sealed class StandInUser
{
    public required string Username { get; init; }

    public required string Password { get; init; }

    public required string SecurityQuestion { get; init; }

    public required string SecurityAnswer { get; init; }

    public string Status { get; set; } = "active";

    /// <summary>
    /// Every new account is on the free plan: the billing side of the service answers unpaid.
    /// </summary>
    public string Plan { get; set; } = "free";
}

public sealed class StandInStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, StandInUser> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StandInUser> _tokens = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns null on success, or the reason the account was refused.
    /// </summary>
    public string? Register(StandInUser user)
    {
        lock (_lock)
        {
            if (_users.ContainsKey(user.Username))
                return "اسم المستخدم مستخدم بالفعل.";

            _users[user.Username] = user;
            return null;
        }
    }

    public StandInUser? FindUser(string username)
    {
        lock (_lock)
        {
            return _users.GetValueOrDefault(username.Trim());
        }
    }

    /// <summary>
    /// Checks the password and issues a new random token, or returns null.
    /// </summary>
    public string? Login(string username, string password, out StandInUser? user)
    {
        lock (_lock)
        {
            user = _users.GetValueOrDefault(username.Trim());

            if (user == null || user.Password != password)
            {
                user = null;
                return null;
            }

            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[token] = user;
            return token;
        }
    }

    public StandInUser? FindByToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        lock (_lock)
        {
            return _tokens.GetValueOrDefault(token);
        }
    }
}
