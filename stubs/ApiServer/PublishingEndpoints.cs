/*
 * Stand-in for the remote publishing service: the endpoints behind the bearer token that
 * login.php issued (groups, schedules, the publishing queue and the advertisement), and the
 * update policy. A request without a known token is answered 401. The advertisement text and the
 * update policy come from the "StandIn" settings (appsettings.json, or --StandIn:... arguments).
 */
using System.Text.Json;

namespace ApiServer;

/// <summary>
/// Each handler first turns the Bearer value of the Authorization header into a user through
/// StandInStore, then passes that user's name to PublishingStore, so groups, schedules and queue
/// jobs are read and changed only for that user; refusals go out through StandInService.Failure.
/// </summary>
public static class PublishingEndpoints
{
    public static void MapPublishing(this RouteGroupBuilder api, IConfiguration configuration)
    {
        api.MapPost("/groups.php", async (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            var body = await StandInService.ReadBodyAsync(request);
            string groupId = StandInService.Text(body, "group_id").Trim();

            if (groupId.Length == 0)
                return StandInService.Failure("Group ID مطلوب.");

            var group = new StandInGroup(
                groupId,
                StandInService.Text(body, "group_name").Trim(),
                StandInService.Text(body, "group_url").Trim());

            return store.AddGroup(user.Username, group)
                ? Results.Json(new { success = true, message = "تم حفظ الجروب.", groupId })
                : StandInService.Failure("Group already exists", StatusCodes.Status409Conflict);
        });

        api.MapGet("/groups-list.php", (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            return Results.Json(new { success = true, groups = store.ListGroups(user.Username) });
        });

        api.MapPost("/schedule-create.php", async (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            ScheduleRequest? schedule;

            try
            {
                schedule = await JsonSerializer.DeserializeAsync<ScheduleRequest>(
                    request.Body,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException)
            {
                schedule = null;
            }

            if (schedule == null)
                return StandInService.Failure("بيانات الجدولة غير صالحة.");

            var (created, error) = store.CreateSchedule(user.Username, schedule);

            return created == null
                ? StandInService.Failure(error!)
                : Results.Json(new { success = true, postId = created.PostId, jobsCount = created.Jobs.Count });
        });

        api.MapGet("/schedule-list.php", (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            return Results.Json(new { success = true, schedules = store.ListSchedules(user.Username) });
        });

        api.MapPost("/schedule-cancel.php", (HttpRequest request, StandInStore users, PublishingStore store) =>
            CancelOrDeleteAsync(request, users, store, delete: false));

        api.MapPost("/schedule-delete.php", (HttpRequest request, StandInStore users, PublishingStore store) =>
            CancelOrDeleteAsync(request, users, store, delete: true));

        api.MapGet("/queue.php", (HttpRequest request, int? limit, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            var now = DateTime.Now;
            var jobs = store.DueJobs(user.Username, Math.Clamp(limit ?? 1, 1, 20), now)
                .Select(x => new { queueId = x.QueueId, groupName = x.Group.GroupName, groupId = x.Group.GroupId });

            return Results.Json(new { success = true, jobs, serverTime = now.ToString("yyyy-MM-dd HH:mm:ss") });
        });

        api.MapPost("/queue-claim.php", async (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            var body = await StandInService.ReadBodyAsync(request);

            if (store.Claim(user.Username, QueueId(body)) is not { } job)
                return StandInService.Failure("الـJob غير موجودة أو محجوزة بالفعل.");

            return Results.Json(new
            {
                success = true,
                job = new
                {
                    queueId = job.QueueId,
                    groupName = job.Group.GroupName,
                    groupId = job.Group.GroupId,
                    groupUrl = job.Group.GroupUrl,
                    content = job.Content,
                    imageUrl = job.ImageUrl,
                    // The service never learns the program's local account ids.
                    facebookAccountId = (int?)null
                }
            });
        });

        api.MapPost("/queue-result.php", async (HttpRequest request, StandInStore users, PublishingStore store) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            var body = await StandInService.ReadBodyAsync(request);
            bool success = StandInService.Text(body, "result") == "success";

            return store.RecordResult(user.Username, QueueId(body), success, StandInService.Text(body, "message"))
                ? Results.Json(new { success = true })
                : StandInService.Failure("الـJob غير محجوزة.");
        });

        api.MapGet("/publisher-ad.php", (HttpRequest request, StandInStore users) =>
        {
            if (users.FindByToken(BearerToken(request)) is not { } user)
                return Unauthorized();

            bool free = string.Equals(user.Plan, "free", StringComparison.OrdinalIgnoreCase);
            string text = free ? configuration["StandIn:AdvertisementText"] ?? string.Empty : string.Empty;

            return Results.Json(new { success = true, enabled = text.Length > 0, text });
        });

        api.MapGet("/update/version.php", () => Results.Json(new
        {
            success = true,
            latestVersion = configuration["StandIn:Update:LatestVersion"] ?? string.Empty,
            minimumVersion = configuration["StandIn:Update:MinimumVersion"] ?? string.Empty,
            forceUpdate = string.Equals(configuration["StandIn:Update:ForceUpdate"], "true", StringComparison.OrdinalIgnoreCase),
            releaseNotes = configuration["StandIn:Update:ReleaseNotes"] ?? string.Empty
        }));
    }

    private static async Task<IResult> CancelOrDeleteAsync(HttpRequest request, StandInStore users, PublishingStore store, bool delete)
    {
        if (users.FindByToken(BearerToken(request)) is not { } user)
            return Unauthorized();

        var body = await StandInService.ReadBodyAsync(request);
        int postId = int.TryParse(StandInService.Text(body, "post_id"), out var id) ? id : 0;

        return store.CancelOrDeleteSchedule(user.Username, postId, delete)
            ? Results.Json(new { success = true })
            : StandInService.Failure("الجدولة غير موجودة.");
    }

    private static int QueueId(Dictionary<string, JsonElement> body)
    {
        return int.TryParse(StandInService.Text(body, "queue_id"), out var id) ? id : 0;
    }

    private static string? BearerToken(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static IResult Unauthorized()
    {
        return StandInService.Failure("غير مسجل الدخول.", StatusCodes.Status401Unauthorized);
    }
}
