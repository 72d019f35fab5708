/*
 * Groups, schedules, the publishing queue, the queue worker and the advertisement, through
 * ApiClient and VpsPublishWorker against the stand-in service.
 */
using FenbeRo.Core.Publishing;
using FenbeRo.Core.Remote;
using FenbeRo.Platforms.Facebook.Services;
using Xunit;

namespace FenbeRo.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time and share its fixture. ApiClient signs in and
/// out through the static ClientSession, and some tests change the process-wide API_BASE_URL
/// variable.
/// </summary>
[Collection("stand-in")]
public sealed class PublishingServiceTests : LocalDataFolder
{
    private readonly StandInFixture _service;

    public PublishingServiceTests(StandInFixture service)
    {
        _service = service;
        _service.UseService();
    }

    [Fact]
    public async Task Schedule_CreateListCancelAndDelete()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        await SyncGroupsAsync(api, "g1", "g2");

        // Two account keys times two groups gives four jobs.
        var created = await api.CreateScheduleAsync(Schedule("Morning", DateTime.Now.AddHours(1), "g1", "g2"));
        Assert.True(created.Success, created.Error);
        Assert.Equal(4, created.JobsCount);

        var listed = Assert.Single((await api.GetSchedulesAsync()).Schedules!);
        Assert.Equal("Morning", listed.Title);
        Assert.Equal("scheduled", listed.Status);

        // Cancelling keeps the schedule listed with status cancelled. Deleting removes it, and a
        // second delete of the same id fails.
        Assert.True((await api.CancelScheduleAsync(listed.PostId)).Success);
        Assert.Equal("cancelled", Assert.Single((await api.GetSchedulesAsync()).Schedules!).Status);

        Assert.True((await api.DeleteScheduleAsync(listed.PostId)).Success);
        Assert.Empty((await api.GetSchedulesAsync()).Schedules!);
        Assert.False((await api.DeleteScheduleAsync(listed.PostId)).Success);
    }

    [Fact]
    public async Task Schedule_CreatedWhileSignedOut_FailsWithoutARequest()
    {
        // Nothing listens on port 1 here, so any request would fail to connect. The exact
        // not-signed-in message shows the client stopped before sending.
        Environment.SetEnvironmentVariable("API_BASE_URL", "http://127.0.0.1:1/api/");

        var result = await new ApiClient().CreateScheduleAsync(Schedule("x", DateTime.Now, "g1"));

        Assert.False(result.Success);
        Assert.Equal("غير مسجل الدخول.", result.Error);
    }

    [Fact]
    public async Task Schedule_RefusedByTheService_ReportsItsError()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        await SyncGroupsAsync(api, "g1");
        var request = Schedule("Empty", DateTime.Now, "g1");
        // A content of only a space must be refused by the service. Contains checks just that its
        // message appears inside the error the client reports.
        request.Content = " ";

        var result = await api.CreateScheduleAsync(request);

        Assert.False(result.Success);
        Assert.Contains("محتوى المنشور مطلوب.", result.Error);
    }

    [Fact]
    public async Task Groups_SyncedTwice_StillSucceedAndAreListedOnce()
    {
        var (api, _) = await _service.SignInNewUserAsync();

        Assert.True((await api.SyncFacebookGroupAsync("123", "Group", "https://www.facebook.com/groups/123")).Success);
        var again = await api.SyncFacebookGroupAsync("123", "Group", "https://www.facebook.com/groups/123");

        Assert.True(again.Success, again.Error);
        Assert.Equal("123", again.GroupId);
        var group = Assert.Single((await api.GetGroupsAsync()).Groups!);
        Assert.Equal("https://www.facebook.com/groups/123", group.GroupUrl);
    }

    [Fact]
    public async Task Queue_ADueJobIsListedClaimedOnceAndItsResultRecorded()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        await SyncGroupsAsync(api, "g1");
        var due = Schedule("Due", DateTime.Now.AddMinutes(-1), "g1");
        // Removing account-b leaves one account and so one job, due a minute ago. With both
        // accounts the second job would come 3600 seconds later, 59 minutes from now, and would
        // not be due.
        due.AccountKeys.RemoveAt(1);
        await api.CreateScheduleAsync(due);

        var queue = await api.GetQueueAsync(5);
        var listed = Assert.Single(queue.Jobs!);
        Assert.False(string.IsNullOrWhiteSpace(queue.ServerTime));

        // A job can be claimed once: the second claim fails, and the claimed job drops out of the
        // queue listing.
        var claim = await api.ClaimQueueAsync(listed.QueueId);
        Assert.True(claim.Success, claim.Error);
        Assert.Equal("https://www.facebook.com/groups/g1", claim.Job!.GroupUrl);
        Assert.Equal("Hello", claim.Job.Content);
        Assert.Null(claim.Job.FacebookAccountId);
        Assert.False((await api.ClaimQueueAsync(listed.QueueId)).Success);
        Assert.Empty((await api.GetQueueAsync(5)).Jobs!);

        // Reporting success for the claimed job turns its schedule's status into completed.
        Assert.True((await api.SendQueueResultAsync(listed.QueueId, true, "done")).Success);
        Assert.Equal("completed", Assert.Single((await api.GetSchedulesAsync()).Schedules!).Status);
    }

    [Fact]
    public async Task Worker_RunOnce_ClaimsADueJobAndReportsItFailedWithoutAFacebookAccount()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        await SyncGroupsAsync(api, "g1");
        var due = Schedule("Worker", DateTime.Now.AddMinutes(-1), "g1");
        due.AccountKeys.RemoveAt(1);
        await api.CreateScheduleAsync(due);

        // The data folder is new, so this store holds no Facebook account. The worker still claims
        // the due job, leaving the queue empty, and reports it failed with the no-account message.
        var accounts = new FacebookAccountStorageService();
        using var worker = new VpsPublishWorker(api, accounts, new FacebookSessionService(accounts));
        var lines = new List<string>();
        worker.StatusChanged += lines.Add;

        await worker.RunOnceAsync();

        Assert.Empty((await api.GetQueueAsync(5)).Jobs!);
        Assert.Equal("failed", Assert.Single((await api.GetSchedulesAsync()).Schedules!).Status);
        Assert.Contains(lines, x => x.Contains("لا يوجد حساب Facebook صالح للنشر."));
    }

    [Fact]
    public async Task Worker_RunOnce_SignedOut_TouchesNoQueue()
    {
        var accounts = new FacebookAccountStorageService();
        using var worker = new VpsPublishWorker(new ApiClient(), accounts, new FacebookSessionService(accounts));
        var lines = new List<string>();
        worker.StatusChanged += lines.Add;

        await worker.RunOnceAsync();

        // The first 11 characters of the only line are cut off, so only the message text is
        // compared.
        Assert.Equal("⏳ Worker يحتاج تسجيل الدخول أولاً.", Assert.Single(lines)[11..]);
    }

    [Fact]
    public async Task Worker_StartedAgainWhileStopping_IsStoppedByTheNextStop()
    {
        var (api, _) = await _service.SignInNewUserAsync();
        var accounts = new FacebookAccountStorageService();
        using var worker = new VpsPublishWorker(api, accounts, new FacebookSessionService(accounts));
        var polling = new SemaphoreSlim(0);
        var release = new ManualResetEventSlim();
        int polls = 0;

        // The first loop is held inside its first poll, so the stop below has to wait for it.
        worker.StatusChanged += line =>
        {
            // Interlocked, because the worker calls this handler while the test thread reads
            // polls. Only the first poll line blocks; later ones are just counted.
            if (line.Contains("📡") && Interlocked.Increment(ref polls) == 1)
            {
                polling.Release();
                // Holds the worker inside its first poll until release.Set, which comes after the
                // second Start.
                release.Wait();
            }
        };

        worker.Start();
        Assert.True(await polling.WaitAsync(TimeSpan.FromSeconds(5)));
        // This stop cannot finish while the loop is held, and Start is called during that wait.
        // After release the first stop completes, and the second StopAsync must stop whatever that
        // Start left running.
        var stopping = worker.StopAsync();
        worker.Start();
        release.Set();
        await stopping;

        await worker.StopAsync();
        int afterStop = polls;
        // polls must not change over these four seconds and IsRunning must be false, so no loop
        // keeps polling after the last stop.
        await Task.Delay(4000);

        Assert.False(worker.IsRunning);
        Assert.Equal(afterStop, polls);
    }

    [Fact]
    public async Task Advertisement_ForAFreeUser_IsTheServiceText()
    {
        var (api, _) = await _service.SignInNewUserAsync();

        var ad = await api.GetPublisherAdvertisementAsync();

        Assert.True(ad.Enabled, ad.Error);
        Assert.Equal(_service.Settings["StandIn:AdvertisementText"], ad.Text);
    }

    [Fact]
    public async Task Advertisement_SignedOut_IsNone()
    {
        var ad = await new ApiClient().GetPublisherAdvertisementAsync();

        Assert.False(ad.Success);
        Assert.False(ad.Enabled);
    }

    /// <summary>
    /// Registers each id as a group whose URL ends in that id, failing at once if a sync is
    /// refused, so schedules can then name the groups by these ids.
    /// </summary>
    private static async Task SyncGroupsAsync(ApiClient api, params string[] ids)
    {
        foreach (var id in ids)
        {
            var synced = await api.SyncFacebookGroupAsync(id, "Group " + id, "https://www.facebook.com/groups/" + id);
            Assert.True(synced.Success, synced.Error);
        }
    }

    /// <summary>
    /// Two accounts: one job per account and group, the second due an hour after the first.
    /// </summary>
    private static ScheduleCreateRequest Schedule(string title, DateTime at, params string[] groupIds)
    {
        // ScheduledAt is local time to the second with no zone, so the fraction of a second in
        // DateTime.Now is dropped. The hour between jobs comes from IntervalSeconds, 3600.
        return new ScheduleCreateRequest
        {
            PublishMode = "shared",
            Title = title,
            Content = "Hello",
            PostType = "text",
            ScheduledAt = at.ToString("yyyy-MM-dd HH:mm:ss"),
            IntervalSeconds = 3600,
            AccountKeys = new List<string> { "account-a", "account-b" },
            GroupFacebookIds = groupIds.ToList()
        };
    }
}
