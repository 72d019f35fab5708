/*
 * Publishing tasks: FacebookTaskManager over TaskPersistenceService, as the program joins them.
 */
using FenbeRo.Core.Tasks;
using FenbeRo.Platforms.Facebook.Models;
using Xunit;

namespace FenbeRo.Tests;

/// <summary>
/// xUnit builds a fresh instance for each test, so every test gets its own persistence service and
/// manager, and Dispose removes only the tasks that this instance created.
/// </summary>
public sealed class TaskManagerTests : IDisposable
{
    private readonly TaskPersistenceService _persistence = new();
    private readonly FacebookTaskManager _manager;
    /// <summary>
    /// Filled by CreateAsync, so Dispose can delete each task saved during the test.
    /// </summary>
    private readonly List<string> _taskIds = new();
    private readonly FacebookAccount _account = new() { Id = "account-1", Name = "Account" };

    public TaskManagerTests()
    {
        _manager = new FacebookTaskManager(_persistence);
    }

    [Fact]
    public async Task Task_StartPauseResumeAndComplete()
    {
        // The count starts at zero, so the executor blocks before each item until the test calls
        // Release and decides when every step happens.
        var step = new SemaphoreSlim(0);
        var task = await CreateAsync();

        Func<FacebookTaskState, PauseController, CancellationToken, Task> executor = async (state, pause, token) =>
        {
            for (int i = 0; i < 2; i++)
            {
                await step.WaitAsync(token);
                await pause.WaitIfPausedAsync(token);
                state.ProcessedCount++;
            }
        };

        Assert.True(await _manager.StartAsync(task.TaskId, executor));
        Assert.True(await _manager.PauseAsync(task.TaskId));
        Assert.Equal(FacebookTaskStatus.Paused, _manager.Get(task.TaskId)!.Status);

        // The pause comes before this Release, so the executor gets past the step wait and then
        // blocks in WaitIfPausedAsync, which leaves the count at 0 after 200 ms.
        step.Release();
        await Task.Delay(200);
        Assert.Equal(0, task.ProcessedCount);

        // Only one step has been released, so exactly one item gets through and the loop then
        // waits on the second step.
        Assert.True(await _manager.ResumeAsync(task.TaskId, executor));
        await WaitUntilAsync(() => task.ProcessedCount == 1);

        // The manager sets Completed, saves, then raises TaskChanged: the test waits for the event
        // so that the file it reads is the one saved.
        var saved = new TaskCompletionSource();
        // The handler is added before the second Release, so the Completed event cannot fire
        // before anyone is listening.
        _manager.TaskChanged += state =>
        {
            if (state.Status == FacebookTaskStatus.Completed)
                saved.TrySetResult();
        };

        step.Release();
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The count is read from the saved copy rather than the live state, so both items must
        // have been saved.
        Assert.Equal(2, (await _persistence.LoadAsync(task.TaskId))!.ProcessedCount);
    }

    [Fact]
    public async Task Task_Cancelled_StopsItsExecutor()
    {
        var task = await CreateAsync();
        var started = new TaskCompletionSource();
        var stopped = new TaskCompletionSource();

        await _manager.StartAsync(task.TaskId, async (_, _, token) =>
        {
            started.TrySetResult();
            try
            {
                // The delay waits only on the token, so the executor ends only when it is
                // cancelled, and finally signals stopped in that case too.
                await Task.Delay(Timeout.Infinite, token);
            }
            finally
            {
                stopped.TrySetResult();
            }
        });

        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(await _manager.CancelAsync(task.TaskId));
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(FacebookTaskStatus.Cancelled, (await _persistence.LoadAsync(task.TaskId))!.Status);
    }

    [Fact]
    public async Task Task_StartedTwiceAtOnce_RunsOnce()
    {
        var task = await CreateAsync();
        int runs = 0;
        Func<FacebookTaskState, PauseController, CancellationToken, Task> executor = (_, _, _) =>
        {
            Interlocked.Increment(ref runs);
            return Task.CompletedTask;
        };

        // Both starts are begun before either is awaited, so they race, and exactly one of them
        // must return true.
        var started = await Task.WhenAll(_manager.StartAsync(task.TaskId, executor), _manager.StartAsync(task.TaskId, executor));

        Assert.Equal(1, started.Count(x => x));
        await WaitUntilAsync(() => task.Status == FacebookTaskStatus.Completed);
        // A runs value of 1 shows that the rejected start never called the executor.
        Assert.Equal(1, runs);
    }

    [Fact]
    public async Task Tasks_RunningAtClose_AreResumePendingOrPausedAfterARestart()
    {
        var resumable = await CreateAsync();
        var parked = await CreateAsync();
        parked.AutoResume = false;
        // These statuses are set by hand and saved, as if the program had closed while both tasks
        // were running.
        resumable.Status = FacebookTaskStatus.Running;
        parked.Status = FacebookTaskStatus.Running;
        await _persistence.SaveAsync(resumable);
        await _persistence.SaveAsync(parked);

        // A second manager over a new persistence service acts as the program after a restart.
        using var restarted = new FacebookTaskManager(new TaskPersistenceService());
        await restarted.InitializeAsync();

        // AutoResume decides the result: the task with its default value becomes ResumePending,
        // and the one set to false becomes Paused.
        Assert.Equal(FacebookTaskStatus.ResumePending, restarted.Get(resumable.TaskId)!.Status);
        Assert.Equal(FacebookTaskStatus.Paused, restarted.Get(parked.TaskId)!.Status);
    }

    private async Task<FacebookTaskState> CreateAsync()
    {
        var task = await _manager.CreateAsync(FacebookTaskType.Publish, _account, "test");
        _taskIds.Add(task.TaskId);
        return task;
    }

    /// <summary>
    /// The condition is checked every 20 ms for up to 5 seconds, and the test fails through Assert
    /// once the deadline passes.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        // Dispose is synchronous, so each delete is waited on before the manager is disposed.
        foreach (var id in _taskIds)
            _persistence.DeleteAsync(id).GetAwaiter().GetResult();

        _manager.Dispose();
    }
}
