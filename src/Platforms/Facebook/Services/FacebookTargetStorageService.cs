/*
 * Keeps the saved publishing targets (groups and pages) as one JSON list on disk. Every public
 * method takes the same one-slot lock, reads the whole file, changes the list in memory and writes
 * it back through a temporary file. A target is one entry per Id, and one per Type and Url, so a
 * group found by two searches is kept once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services;

public sealed class FacebookTargetStorageService
{
    private readonly string _file;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public FacebookTargetStorageService()
    {
        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenbeRo",
            "FacebookData",
            "Targets"
        );

        Directory.CreateDirectory(dataDirectory);
        _file = Path.Combine(dataDirectory, "Targets.json");
        if (!File.Exists(_file))
            File.WriteAllText(_file, "[]");
    }

    public async Task<List<FacebookTarget>> LoadAllAsync()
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
    /// Replaces the stored target with the same Id, or else the one with the same Type and Url
    /// (keeping the stored Id), or adds the target; a target with no Id gets a new one.
    /// </summary>
    public async Task AddOrUpdateAsync(FacebookTarget target)
    {
        await _lock.WaitAsync();
        try
        {
            var all = await LoadAllUnlockedAsync(forSave: true);

            var index = string.IsNullOrWhiteSpace(target.Id)
                ? -1
                : all.FindIndex(x => x.Id == target.Id);

            if (index < 0 && !string.IsNullOrWhiteSpace(target.Url))
            {
                index = all.FindIndex(x =>
                    x.Type == target.Type &&
                    string.Equals(x.Url, target.Url, StringComparison.OrdinalIgnoreCase));

                if (index >= 0)
                    target.Id = all[index].Id;
            }

            if (string.IsNullOrWhiteSpace(target.Id))
                target.Id = Guid.NewGuid().ToString("N");

            if (index >= 0)
                all[index] = target;
            else
                all.Add(target);

            await WriteUnlockedAsync(all);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task SaveAsync(FacebookTarget target)
    {
        return AddOrUpdateAsync(target);
    }

    /// <summary>
    /// Removes the target with this Id and Type; returns whether one was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, FacebookTargetType type)
    {
        await _lock.WaitAsync();
        try
        {
            var all = await LoadAllUnlockedAsync(forSave: true);
            var removed = all.RemoveAll(x => x.Id == id && x.Type == type);

            if (removed > 0)
                await WriteUnlockedAsync(all);

            return removed > 0;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAllAsync()
    {
        await _lock.WaitAsync();
        try
        {
            await WriteUnlockedAsync(new List<FacebookTarget>());
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The caller must already hold _lock. A missing or blank file gives an empty list; so does a
    /// malformed one, except for a caller that saves, which gets the exception instead of
    /// overwriting the stored targets.
    /// </summary>
    private async Task<List<FacebookTarget>> LoadAllUnlockedAsync(bool forSave = false)
    {
        try
        {
            var json = await File.ReadAllTextAsync(_file);
            if (string.IsNullOrWhiteSpace(json))
                return new List<FacebookTarget>();

            return JsonSerializer.Deserialize<List<FacebookTarget>>(json, _jsonOptions)
                   ?? new List<FacebookTarget>();
        }
        catch when (!forSave)
        {
            return new List<FacebookTarget>();
        }
    }

    private async Task WriteUnlockedAsync(List<FacebookTarget> all)
    {
        var json = JsonSerializer.Serialize(all, _jsonOptions);
        var tmp = _file + ".tmp";
        await File.WriteAllTextAsync(tmp, json);
        File.Move(tmp, _file, true);
    }
}
