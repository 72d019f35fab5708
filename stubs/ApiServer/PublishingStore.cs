/*
 * Stand-in for the remote publishing service: each user's groups, schedules and queued
 * publishing jobs, kept in memory. Schedules and jobs are numbered across all users; every
 * method works only on the signed-in user's own data. One lock guards everything.
 */
using System.Globalization;

namespace ApiServer;

public sealed record StandInGroup(string GroupId, string GroupName, string GroupUrl);

public sealed class ScheduleRequest
{
    public string Title { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string ImageUrl { get; set; } = string.Empty;

    public string ScheduledAt { get; set; } = string.Empty;

    public int IntervalSeconds { get; set; }

    public bool RandomInterval { get; set; }

    public int RandomMinSeconds { get; set; }

    public int RandomMaxSeconds { get; set; }

    public List<string> AccountKeys { get; set; } = new();

    public List<string> GroupFacebookIds { get; set; } = new();
}

public sealed class StandInJob
{
    public required int QueueId { get; init; }

    public required int PostId { get; init; }

    public required string Owner { get; init; }

    public required StandInGroup Group { get; init; }

    public required string Content { get; init; }

    public required string ImageUrl { get; init; }

    public required string AccountKey { get; init; }

    public required DateTime DueAt { get; init; }

    public bool Claimed { get; set; }

    /// <summary>
    /// "success" or "failed" once the program has reported the job, else null.
    /// </summary>
    public string? Result { get; set; }

    public string? Message { get; set; }
}

public sealed class StandInSchedule
{
    public required int PostId { get; init; }

    public required string Owner { get; init; }

    public required string Title { get; init; }

    public required string ScheduledAt { get; init; }

    public bool Cancelled { get; set; }

    public List<StandInJob> Jobs { get; } = new();

    /// <summary>
    /// cancelled, or scheduled while no job has been reported, processing while some have,
    /// then completed, failed or partial once all have.
    /// </summary>
    public string Status
    {
        get
        {
            if (Cancelled)
                return "cancelled";

            var reported = Jobs.Where(x => x.Result != null).ToList();

            if (reported.Count == 0)
                return "scheduled";

            if (reported.Count < Jobs.Count)
                return "processing";

            if (reported.All(x => x.Result == "success"))
                return "completed";

            return reported.All(x => x.Result == "failed") ? "failed" : "partial";
        }
    }
}

public sealed class PublishingStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Dictionary<string, StandInGroup>> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StandInSchedule> _schedules = new();
    private int _nextPostId;
    private int _nextQueueId;

    /// <summary>
    /// False when the user already has a group with this id.
    /// </summary>
    public bool AddGroup(string owner, StandInGroup group)
    {
        lock (_lock)
        {
            return GroupsOf(owner).TryAdd(group.GroupId, group);
        }
    }

    public List<StandInGroup> ListGroups(string owner)
    {
        lock (_lock)
        {
            return GroupsOf(owner).Values.ToList();
        }
    }

    /// <summary>
    /// Makes one job for each chosen account and each chosen group the user has stored, due at the
    /// scheduled time plus the interval times its place in line. Returns the schedule, or the
    /// reason it was refused.
    /// </summary>
    public (StandInSchedule? Schedule, string? Error) CreateSchedule(string owner, ScheduleRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Content))
            return (null, "محتوى المنشور مطلوب.");

        var accounts = request.AccountKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        if (accounts.Count == 0)
            return (null, "اختر حسابًا واحدًا على الأقل.");

        if (request.GroupFacebookIds.All(string.IsNullOrWhiteSpace))
            return (null, "اختر جروبًا واحدًا على الأقل.");

        if (!DateTime.TryParse(request.ScheduledAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var scheduledAt))
            return (null, "موعد النشر غير صالح.");

        lock (_lock)
        {
            var groups = request.GroupFacebookIds
                .Distinct()
                .Select(id => GroupsOf(owner).GetValueOrDefault(id.Trim()))
                .OfType<StandInGroup>()
                .ToList();

            if (groups.Count == 0)
                return (null, "الجروبات المختارة غير موجودة على السيرفر.");

            var schedule = new StandInSchedule
            {
                PostId = ++_nextPostId,
                Owner = owner,
                Title = request.Title,
                ScheduledAt = request.ScheduledAt
            };

            var dueAt = scheduledAt;

            foreach (var account in accounts)
            {
                foreach (var group in groups)
                {
                    if (schedule.Jobs.Count > 0)
                    {
                        dueAt = dueAt.AddSeconds(request.RandomInterval
                            ? Random.Shared.Next(request.RandomMinSeconds, Math.Max(request.RandomMinSeconds, request.RandomMaxSeconds) + 1)
                            : request.IntervalSeconds);
                    }

                    schedule.Jobs.Add(new StandInJob
                    {
                        QueueId = ++_nextQueueId,
                        PostId = schedule.PostId,
                        Owner = owner,
                        Group = group,
                        Content = request.Content,
                        ImageUrl = request.ImageUrl,
                        AccountKey = account,
                        DueAt = dueAt
                    });
                }
            }

            _schedules.Add(schedule);
            return (schedule, null);
        }
    }

    public List<object> ListSchedules(string owner)
    {
        lock (_lock)
        {
            return _schedules
                .Where(x => x.Owner == owner)
                .Select(x => (object)new
                {
                    postId = x.PostId,
                    title = x.Title,
                    status = x.Status,
                    scheduledAt = x.ScheduledAt,
                    jobsCount = x.Jobs.Count
                })
                .ToList();
        }
    }

    /// <summary>
    /// Cancel marks the schedule cancelled and drops its unclaimed jobs; delete removes it with
    /// its jobs. False for an id the user does not have.
    /// </summary>
    public bool CancelOrDeleteSchedule(string owner, int postId, bool delete)
    {
        lock (_lock)
        {
            var schedule = _schedules.FirstOrDefault(x => x.Owner == owner && x.PostId == postId);
            if (schedule == null)
                return false;

            if (delete)
            {
                _schedules.Remove(schedule);
            }
            else
            {
                schedule.Cancelled = true;
                schedule.Jobs.RemoveAll(x => !x.Claimed);
            }

            return true;
        }
    }

    public List<StandInJob> DueJobs(string owner, int limit, DateTime now)
    {
        lock (_lock)
        {
            return _schedules
                .Where(x => x.Owner == owner && !x.Cancelled)
                .SelectMany(x => x.Jobs)
                .Where(x => !x.Claimed && x.DueAt <= now)
                .OrderBy(x => x.DueAt)
                .Take(limit)
                .ToList();
        }
    }

    /// <summary>
    /// Claims the user's unclaimed job once; null when it is unknown or already claimed.
    /// </summary>
    public StandInJob? Claim(string owner, int queueId)
    {
        lock (_lock)
        {
            var job = FindJob(owner, queueId);
            if (job == null || job.Claimed)
                return null;

            job.Claimed = true;
            return job;
        }
    }

    /// <summary>
    /// Records the outcome of a claimed job; false when the user has no such claimed job.
    /// </summary>
    public bool RecordResult(string owner, int queueId, bool success, string message)
    {
        lock (_lock)
        {
            var job = FindJob(owner, queueId);
            if (job == null || !job.Claimed)
                return false;

            job.Result = success ? "success" : "failed";
            job.Message = message;
            return true;
        }
    }

    private StandInJob? FindJob(string owner, int queueId)
    {
        return _schedules
            .Where(x => x.Owner == owner)
            .SelectMany(x => x.Jobs)
            .FirstOrDefault(x => x.QueueId == queueId);
    }

    private Dictionary<string, StandInGroup> GroupsOf(string owner)
    {
        if (!_groups.TryGetValue(owner, out var groups))
        {
            groups = new Dictionary<string, StandInGroup>(StringComparer.Ordinal);
            _groups[owner] = groups;
        }

        return groups;
    }
}
