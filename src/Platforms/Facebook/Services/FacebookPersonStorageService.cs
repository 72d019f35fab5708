/*
 * Keeps one shared JSON list of people on disk and adds or replaces entries in it. Every public
 * method takes the same one-slot lock, reads the whole file, changes the list in memory and writes
 * the whole file back. New people go to the front, so when the list outgrows its cap, the oldest
 * entries are dropped. The constructor makes sure the folder and an empty list file exist, so the
 * first read always finds a file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services;

/// <summary>
/// Local JSON storage for Facebook people, without vector embeddings.
/// Stored in LocalApplicationData so updates do not overwrite user data.
/// </summary>
public sealed class FacebookPersonStorageService
{
    private readonly string _file;
    /// <summary>
    /// Lets only one load or save run at a time, so two saves can't both read the old list and then
    /// overwrite each other's additions.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public FacebookPersonStorageService()
    {
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenbeRo",
            "FacebookData",
            "People"
        );

        Directory.CreateDirectory(dataDirectory);
        _file = Path.Combine(dataDirectory, "People.json");
        if (!File.Exists(_file))
            File.WriteAllText(_file, "[]");
    }

    public async Task<List<FacebookPerson>> LoadAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            return await LoadAllUnlockedAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The caller must already hold _lock. A missing or blank file gives an empty list; so does an
    /// unreadable or malformed one, except for a caller that saves, which gets the exception
    /// instead of overwriting the stored people.
    /// </summary>
    private async Task<List<FacebookPerson>> LoadAllUnlockedAsync(bool forSave = false)
    {
        try
        {
            var json = await File.ReadAllTextAsync(_file);
            if (string.IsNullOrWhiteSpace(json))
                return new List<FacebookPerson>();

            return JsonSerializer.Deserialize<List<FacebookPerson>>(json, _jsonOptions)
                   ?? new List<FacebookPerson>();
        }
        catch when (!forSave)
        {
            return new List<FacebookPerson>();
        }
    }

    public async Task<int> SaveManyAsync(List<FacebookPerson> items)
    {
        if (items == null || items.Count == 0)
            return 0;

        await _lock.WaitAsync();
        try
        {
            var all = await LoadAllUnlockedAsync(forSave: true);
            var added = 0;

            foreach (var item in items)
            {
                // An entry counts as a duplicate when a stored non-blank ProfileUrl or FacebookId
                // matches the new item. Items added earlier in the same batch are already in all,
                // so a batch that repeats a person adds that person only once.
                var exists = all.Any(x =>
                    (!string.IsNullOrWhiteSpace(x.ProfileUrl) && x.ProfileUrl == item.ProfileUrl) ||
                    (!string.IsNullOrWhiteSpace(x.FacebookId) && x.FacebookId == item.FacebookId));

                if (!exists)
                {
                    // Putting new people at index 0 keeps the newest first, so the cap below keeps
                    // the 10000 newest entries.
                    all.Insert(0, item);
                    added++;
                }
            }

            // Keep file safe and fast.
            if (all.Count > 10000)
                all = all.GetRange(0, 10000);

            var json = JsonSerializer.Serialize(all, _jsonOptions);
            var tmp = _file + ".tmp";
            await File.WriteAllTextAsync(tmp, json);
            // The list is written to a temporary file first and then moved over the real one, so
            // the real file is never left half-written.
            File.Move(tmp, _file, true);

            return added;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task UpdateAsync(FacebookPerson person)
    {
        await _lock.WaitAsync();
        try
        {
            var all = await LoadAllUnlockedAsync(forSave: true);
            // If no stored entry has this Id, the list is still written back, with no change.
            var index = all.FindIndex(x => x.Id == person.Id);
            if (index >= 0)
                all[index] = person;

            var json = JsonSerializer.Serialize(all, _jsonOptions);
            var tmp = _file + ".tmp";
            await File.WriteAllTextAsync(tmp, json);
            File.Move(tmp, _file, true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
