/*
 * Stores a list of Facebook accounts as an indented JSON array in a file under the user's local
 * application data folder, and gives each account a folder named after its id. All reads and
 * writes go through one semaphore, and every change loads the whole list, edits it in memory and
 * writes it all back. At most one account is marked current: adding the first account, deleting
 * the current one and SetCurrentAsync keep that flag in place. Write failures reach the caller,
 * and so do read failures during a change, while LoadAllAsync turns them into an empty list.
 */
using FenbeRo.Platforms.Facebook.Models;
using System.IO;
using System.Text.Json;

namespace FenbeRo.Platforms.Facebook.Services
{
    /// <summary>
    /// All instances use the same fixed folder, but each has its own semaphore, so only calls made
    /// on one instance exclude each other.
    /// </summary>
    public sealed class FacebookAccountStorageService
    {
        private readonly string _directory;
        private readonly string _accountsFile;

        public string StorageDirectory => _directory;
        public string AccountsFile => _accountsFile;

        /// <summary>
        /// Allows one holder at a time and is not reentrant, so code that already holds it must
        /// call ReadInternalAsync and never LoadAllAsync, or it would wait on itself forever.
        /// </summary>
        private readonly SemaphoreSlim _lock =
            new(1, 1);

        /// <summary>
        /// Indented output keeps the file readable, and case-insensitive matching lets property
        /// names with any casing load on read.
        /// </summary>
        private readonly JsonSerializerOptions _options = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public FacebookAccountStorageService()
        {
            // The folder is created before the file path is used, so EnsureFile and later writes
            // have a place to put the file.
            _directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "FenbeRo",
                "FacebookData");

            Directory.CreateDirectory(_directory);

            _accountsFile = Path.Combine(
                _directory,
                "Accounts.json");

            EnsureFile();
        }

        #region Public API

        /// <summary>
        /// Returns a freshly read copy every time, so edits to the returned objects are not saved
        /// unless passed back through UpdateAsync.
        /// </summary>
        public async Task<List<FacebookAccount>> LoadAllAsync()
        {
            await _lock.WaitAsync();
            try
            {
                return await ReadInternalAsync(forSave: false);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Falls back to the first stored account when none is flagged current, and returns null
        /// only when the list is empty.
        /// </summary>
        public async Task<FacebookAccount?> GetCurrentAsync()
        {
            var accounts =
                await LoadAllAsync();

            return accounts.FirstOrDefault(x =>
                x.IsCurrent)
                ?? accounts.FirstOrDefault();
        }

        public async Task<FacebookAccount?> GetByIdAsync(
            string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            var accounts =
                await LoadAllAsync();

            return accounts.FirstOrDefault(x =>
                string.Equals(x.Id, id,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name is trimmed before it is stored, while the check rejects null, empty or
        /// whitespace-only names.
        /// </summary>
        public async Task<FacebookAccount> AddAsync(
            string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException(
                    "اسم الحساب مطلوب.", nameof(name));

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                bool firstAccount =
                    accounts.Count == 0;

                // Format "N" gives 32 hex digits with no hyphens, which makes a plain folder name
                // for the profile.
                string id =
                    Guid.NewGuid().ToString("N");

                // The profile folder is created here, before the account is saved to the file.
                string profileDir =
                    GetProfileDirectory(id);

                // Only the first account added becomes current; the MinValue timestamps stay until
                // SetCurrentAsync or IncrementSearchCountAsync sets them.
                var account = new FacebookAccount
                {
                    Id = id,
                    Name = name.Trim(),
                    IsActive = true,
                    IsCurrent = firstAccount,
                    CreatedAt = DateTime.Now,
                    LastUsedAt = DateTime.MinValue,
                    LastSearchAt = DateTime.MinValue,
                    SearchCount = 0,
                    ProfilePath = profileDir,
                    Notes = string.Empty
                };

                // Clears the flag on every stored account when the new one is current, so only one
                // account stays marked current.
                if (account.IsCurrent)
                {
                    foreach (var item in accounts)
                        item.IsCurrent = false;
                }

                accounts.Add(account);

                await WriteInternalAsync(
                    accounts);

                return account;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Adds the account if its id is not found and otherwise replaces the stored object whole,
        /// so every field, including IsCurrent, is saved as the caller gave it.
        /// </summary>
        public async Task UpdateAsync(
            FacebookAccount account)
        {
            if (account == null)
                throw new ArgumentNullException(
                    nameof(account));

            if (string.IsNullOrWhiteSpace(account.Id))
                throw new ArgumentException(
                    "Account ID is required.",
                    nameof(account));

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                int index =
                    accounts.FindIndex(x =>
                        string.Equals(
                            x.Id,
                            account.Id,
                            StringComparison.OrdinalIgnoreCase));

                if (index >= 0)
                {
                    accounts[index] = account;
                }
                else
                {
                    accounts.Add(account);
                }

                await WriteInternalAsync(
                    accounts);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Blank ids or names and unknown ids return without writing anything.
        /// </summary>
        public async Task RenameAsync(
            string id,
            string newName)
        {
            if (string.IsNullOrWhiteSpace(id) ||
                string.IsNullOrWhiteSpace(newName))
                return;

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                var account =
                    accounts.FirstOrDefault(x =>
                        string.Equals(
                            x.Id,
                            id,
                            StringComparison.OrdinalIgnoreCase));

                if (account != null)
                {
                    account.Name =
                        newName.Trim();

                    await WriteInternalAsync(
                        accounts);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// For a list [A current, B, C], deleting A leaves [B, C] and makes B current; deleting B
        /// keeps A current.
        /// </summary>
        public async Task DeleteAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                var account =
                    accounts.FirstOrDefault(x =>
                        string.Equals(
                            x.Id,
                            id,
                            StringComparison.OrdinalIgnoreCase));

                if (account == null)
                    return;

                bool wasCurrent =
                    account.IsCurrent;

                accounts.Remove(account);

                if (wasCurrent &&
                    accounts.Count > 0)
                {
                    accounts[0].IsCurrent = true;
                }

                // The list is saved before the folder is removed, so a failed save throws and the
                // profile folder is kept.
                await WriteInternalAsync(
                    accounts);

                DeleteProfileDirectory(
                    account.Id);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// An unknown id still clears every flag in memory, but changed stays false and nothing is
        /// written, so the stored current account does not change.
        /// </summary>
        public async Task SetCurrentAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                bool changed = false;

                foreach (var item in accounts)
                {
                    bool shouldBeCurrent =
                        string.Equals(
                            item.Id,
                            id,
                            StringComparison.OrdinalIgnoreCase);

                    item.IsCurrent =
                        shouldBeCurrent;

                    if (shouldBeCurrent)
                    {
                        // Picking an account counts as using it, so LastUsedAt is refreshed here.
                        item.LastUsedAt =
                            DateTime.Now;

                        changed = true;
                    }
                }

                if (changed)
                {
                    await WriteInternalAsync(
                        accounts);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Writes even when no account was current, leaving GetCurrentAsync to fall back to the
        /// first account.
        /// </summary>
        public async Task ClearCurrentAsync()
        {
            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                foreach (var item in accounts)
                    item.IsCurrent = false;

                await WriteInternalAsync(
                    accounts);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Only the IsActive flag changes; the current flag and the timestamps stay as they were.
        /// </summary>
        public async Task SetActiveAsync(
            string id,
            bool active)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            await _lock.WaitAsync();
            try
            {
                var accounts =
                    await ReadInternalAsync();

                var account =
                    accounts.FirstOrDefault(x =>
                        string.Equals(
                            x.Id,
                            id,
                            StringComparison.OrdinalIgnoreCase));

                if (account != null)
                {
                    account.IsActive =
                        active;

                    await WriteInternalAsync(
                        accounts);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Bumps the counter and sets both timestamps in one write; each DateTime.Now call reads
        /// the clock on its own, so the two times can differ slightly.
        /// </summary>
        public async Task IncrementSearchCountAsync(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return;

            await _lock.WaitAsync();
            try
            {
                var accounts = await ReadInternalAsync();
                var account = accounts.FirstOrDefault(x => 
                    string.Equals(x.Id, accountId, StringComparison.OrdinalIgnoreCase));

                if (account != null)
                {
                    account.SearchCount++;
                    account.LastSearchAt = DateTime.Now;
                    account.LastUsedAt = DateTime.Now;
                    await WriteInternalAsync(accounts);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Creates the folder if it is missing, so callers always get a path that exists; the id
        /// becomes part of the path as it is given.
        /// </summary>
        public string GetProfileDirectory(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                throw new ArgumentException(
                    "Account ID is required.",
                    nameof(accountId));

            string folder =
                Path.Combine(
                    _directory,
                    "Profiles",
                    accountId);

            Directory.CreateDirectory(folder);

            return folder;
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// A missing file or blank text gives an empty list. Any other failure, such as bad JSON,
        /// also gives an empty list to a reader, but is thrown to a caller that saves, so its
        /// write cannot replace the stored accounts with an empty list.
        /// </summary>
        private async Task<List<FacebookAccount>> ReadInternalAsync(bool forSave = true)
        {
            try
            {
                if (!File.Exists(_accountsFile))
                    return new List<FacebookAccount>();

                string json =
                    await File.ReadAllTextAsync(
                        _accountsFile);

                if (string.IsNullOrWhiteSpace(json))
                    return new List<FacebookAccount>();

                // Deserialize can return null when the JSON is the literal null, which is also
                // mapped to an empty list.
                return JsonSerializer
                        .Deserialize<List<FacebookAccount>>(
                            json,
                            _options)
                    ?? new List<FacebookAccount>();
            }
            catch when (!forSave)
            {
                return new List<FacebookAccount>();
            }
        }

        /// <summary>
        /// Exceptions are not caught here, so a failed write goes up through the public method
        /// while its finally block still frees the semaphore.
        /// </summary>
        private async Task WriteInternalAsync(
            List<FacebookAccount> accounts)
        {
            string json =
                JsonSerializer.Serialize(
                    accounts,
                    _options);

            // The text goes to a side file first, and the move then puts it in place of the real
            // file, so the real file is never left half written.
            string temporaryFile =
                _accountsFile + ".tmp";

            await File.WriteAllTextAsync(
                temporaryFile,
                json);

            File.Move(
                temporaryFile,
                _accountsFile,
                overwrite: true);
        }

        /// <summary>
        /// Writes an empty JSON array so the first read finds valid content; errors are swallowed
        /// because ReadInternalAsync already treats a missing file as empty.
        /// </summary>
        private void EnsureFile()
        {
            try
            {
                if (!File.Exists(_accountsFile))
                {
                    File.WriteAllText(
                        _accountsFile,
                        "[]");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the same path as GetProfileDirectory without creating it, and ignores failures
        /// such as files still open, so a delete always finishes once the list is saved.
        /// </summary>
        private void DeleteProfileDirectory(string accountId)
        {
            try
            {
                string folder =
                    Path.Combine(
                        _directory,
                        "Profiles",
                        accountId);

                if (Directory.Exists(folder))
                {
                    Directory.Delete(
                        folder,
                        recursive: true);
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
