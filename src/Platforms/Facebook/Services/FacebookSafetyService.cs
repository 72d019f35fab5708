/*
 * Limits automated actions to a sliding one-hour quota, adds an optional random pause before each
 * action and counts failures in a row. Callers check CanRun, wait, act, then call
 * RegisterOperation and either RegisterSuccess or RegisterError.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services;

/// <summary>
/// Keeps Facebook local automation slow, controlled and safer.
/// This class does not control WebView2.
/// </summary>
public sealed class FacebookSafetyService
{
    private readonly Random _random = new();
    private readonly object _sync = new();
    /// <summary>
    /// Holds the time of each action from the last hour, oldest at the front. It is read and
    /// changed only under _sync.
    /// </summary>
    private readonly Queue<DateTime> _operations = new();

    public FacebookSettings Settings { get; }
    public int ConsecutiveErrors { get; private set; }

    public FacebookSafetyService(FacebookSettings? settings = null)
    {
        Settings = settings ?? new FacebookSettings();
    }

    public bool CanRun()
    {
        lock (_sync)
        {
            RemoveOldOperations();
            return _operations.Count < Settings.MaximumJobsPerHour;
        }
    }

    public void RegisterOperation()
    {
        lock (_sync)
        {
            RemoveOldOperations();
            _operations.Enqueue(DateTime.Now);
        }
    }

    public void RegisterSuccess()
    {
        ConsecutiveErrors = 0;
    }

    /// <summary>
    /// Returns true when the caller should stop, which happens only if StopOnRepeatedErrors is set.
    /// </summary>
    public bool RegisterError()
    {
        ConsecutiveErrors++;
        return Settings.StopOnRepeatedErrors && ConsecutiveErrors >= Settings.MaximumConsecutiveErrors;
    }

    public async Task WaitBeforeOperationAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        if (!Settings.EnableRandomDelay)
            return;

        var min = Math.Max(0, Settings.MinimumDelaySeconds);
        var max = Math.Max(min, Settings.MaximumDelaySeconds);
        // The upper bound of Next is exclusive, hence the +1. With a minimum of 5 and a maximum of
        // 3, max becomes 5, so every pause is exactly 5 seconds.
        var seconds = _random.Next(min, max + 1);

        if (seconds <= 0)
            return;

        await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
    }

    private void RemoveOldOperations()
    {
        // The queue is in time order, so removal stops at the first entry from within the last
        // hour.
        var limit = DateTime.Now.AddHours(-1);
        while (_operations.Count > 0 && _operations.Peek() < limit)
            _operations.Dequeue();
    }
}
