/*
 * Keeps post interactions in one JSON array file under local app data, holding at most the 5000
 * most recent entries. Every public method takes the same single-slot semaphore, and SaveManyAsync
 * does its read, merge and write inside it, so concurrent saves on one instance can't drop each
 * other's entries. ReadAllAsync is the unlocked reader shared by LoadAllAsync and SaveManyAsync,
 * and it treats a missing, blank or unreadable file as empty; for SaveManyAsync only a missing or
 * blank one, so an unreadable file is never overwritten.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookInteractionStorageService
    {
        private readonly string _file;

        private readonly SemaphoreSlim _lock = new(1, 1);

        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public FacebookInteractionStorageService()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "FenbeRo",
                "FacebookData",
                "Interactions");

            Directory.CreateDirectory(dir);

            _file = Path.Combine(dir, "Interactions.json");

            // Seeding the file with an empty JSON array means a fresh install reads as zero
            // entries.
            if (!File.Exists(_file))
            {
                File.WriteAllText(
                    _file,
                    "[]");
            }
        }

        // ============================
        // تحميل الكل
        // ============================

        public async Task<List<FacebookPostInteraction>> LoadAllAsync()
        {
            await _lock.WaitAsync();

            try
            {
                return await ReadAllAsync();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Callers must already hold _lock; SemaphoreSlim isn't reentrant, so taking it here would
        /// deadlock SaveManyAsync, which calls this while holding it.
        /// </summary>
        private async Task<List<FacebookPostInteraction>> ReadAllAsync(bool forSave = false)
        {
            try
            {
                if (!File.Exists(_file))
                {
                    return new();
                }

                var json = await File.ReadAllTextAsync(_file);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return new();
                }

                return JsonSerializer.Deserialize<
                    List<FacebookPostInteraction>>(
                        json,
                        _jsonOptions)
                    ?? new();
            }
            catch when (!forSave)
            {
                // Parse and I/O failures return an empty list instead of throwing, except to a
                // caller that saves, which would overwrite the stored interactions with it.
                return new();
            }
        }

        // ============================
        // حفظ تفاعلات جديدة فقط
        // ============================

        public async Task<int> SaveManyAsync(
            List<FacebookPostInteraction> items)
        {
            // Returns how many items were actually stored; null or empty input returns 0 without
            // touching the lock or the file.
            if (items == null ||
                items.Count == 0)
            {
                return 0;
            }

            await _lock.WaitAsync();

            try
            {
                var current = await ReadAllAsync(forSave: true);

                var added = 0;

                foreach (var item in items)
                {
                    // An item counts as a duplicate if a stored entry has the same non-blank
                    // CommentId, or the same UserId, PostUrl and Type. Accepted items join current
                    // at once, so repeats inside the same batch are skipped too.
                    var exists = current.Any(x =>

                        (!string.IsNullOrWhiteSpace(x.CommentId)
                        && x.CommentId == item.CommentId)

                        ||

                        (
                            x.UserId == item.UserId &&
                            x.PostUrl == item.PostUrl &&
                            x.Type == item.Type
                        ));

                    if (exists)
                    {
                        continue;
                    }

                    // New items go to the front, so the list stays newest-first; within one batch
                    // the last accepted input item ends up first.
                    current.Insert(0, item);

                    added++;
                }

                // حد أقصى
                if (current.Count > 5000)
                {
                    // Trims from the tail, dropping the oldest: 4999 stored plus 3 new gives 5002,
                    // and the last 2 entries are cut.
                    current =
                        current
                        .GetRange(0, 5000);
                }

                var json = JsonSerializer.Serialize(
                    current,
                    _jsonOptions);

                // Written to a .tmp sibling and then moved with overwrite, so the main file is
                // swapped for a complete copy in one step.
                var tmp = _file + ".tmp";

                await File.WriteAllTextAsync(
                    tmp,
                    json);

                File.Move(
                    tmp,
                    _file,
                    true);

                return added;
            }
            finally
            {
                _lock.Release();
            }
        }

        // ============================
        // مسح
        // ============================

        public async Task ClearAllAsync()
        {
            await _lock.WaitAsync();

            try
            {
                // Resets the file to an empty array under the lock, so a clear can't interleave
                // with a save on this instance.
                await File.WriteAllTextAsync(
                    _file,
                    "[]");
            }
            finally
            {
                _lock.Release();
            }
        }
    }
}
