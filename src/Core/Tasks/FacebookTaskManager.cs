/*
 * Holds every known job in memory, each paired with its own cancellation source, pause gate,
 * single-run lock and current background run, and saves every state change through the persistence
 * service before raising TaskChanged. InitializeAsync has to run first to reload saved jobs, and
 * CreateAsync adds new ones. StartAsync and ResumeAsync launch a caller-supplied executor on the
 * thread pool through ExecuteRuntimeAsync, which turns the executor's outcome into Completed,
 * Paused, Cancelled or Failed. Pause, cancel and delete act on the gate and token that the running
 * executor watches. The state object itself is changed in place and handed out by reference to
 * every caller.
 */
using FenbeRo.Platforms.Facebook.Models;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeRo.Core.Tasks
{
    /// <summary>
    /// Dispose releases the per-job handles and tokens but leaves saved records untouched. Jobs
    /// that should be stored as paused therefore have to go through PauseAllAsync before Dispose,
    /// because every public method throws once disposed.
    /// </summary>
    public sealed class FacebookTaskManager : IDisposable
    {
        /// <summary>
        /// Keys are task ids compared ignoring case, so "ab12" and "AB12" name the same job in
        /// every lookup, add and remove.
        /// </summary>
        private readonly ConcurrentDictionary<string, RuntimeTask> _tasks =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly TaskPersistenceService _persistence;
        private bool _disposed;

        public FacebookTaskManager(TaskPersistenceService persistence)
        {
            _persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));
        }

        /// <summary>
        /// Raised after each successful save, with the live state object. It can fire on a
        /// thread-pool thread when a background run changes status, so UI handlers must switch to
        /// their own thread; exceptions they throw are swallowed.
        /// </summary>
        public event Action<FacebookTaskState>? TaskChanged;

        // ============================================================
        // تهيئة / استرجاع
        // ============================================================

        public async Task InitializeAsync()
        {
            ThrowIfDisposed();

            // Builds the in-memory table from whatever the persistence service returns at startup.
            // No run is started here; each job waits for StartAsync or ResumeAsync.
            var tasks = await _persistence.PrepareForApplicationStartupAsync();

            foreach (var task in tasks)
            {
                // A record with a blank id gets a fresh one, and a null Data gets an empty
                // case-insensitive map. These repairs are written back only on the job's next
                // save.
                if (string.IsNullOrWhiteSpace(task.TaskId))
                {
                    task.TaskId = Guid.NewGuid().ToString("N");
                }

                if (task.Data == null)
                {
                    task.Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                var runtime = new RuntimeTask(task);
                // Indexer assignment rather than TryAdd means a later record whose id matches an
                // earlier one, ignoring case, replaces it.
                _tasks[task.TaskId] = runtime;
            }
        }

        // ============================================================
        // إنشاء مهمة
        // ============================================================

        public async Task<FacebookTaskState> CreateAsync(
            FacebookTaskType type,
            FacebookAccount account,
            string name,
            string description = "")
        {
            ThrowIfDisposed();

            if (account == null)
            {
                throw new ArgumentNullException(nameof(account));
            }

            // The name falls back to the type's name when blank, so a Publish job created with
            // name "  " is called "Publish". The "N" format gives ids of 32 hex digits with no
            // hyphens.
            var state = new FacebookTaskState
            {
                TaskId = Guid.NewGuid().ToString("N"),
                Type = type,
                Status = FacebookTaskStatus.Pending,

                AccountId = account.Id ?? string.Empty,
                AccountName = account.Name ?? string.Empty,

                Name = string.IsNullOrWhiteSpace(name)
                    ? type.ToString()
                    : name.Trim(),

                Description = description ?? string.Empty,

                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,

                AutoResume = true,
                Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            };

            var runtime = new RuntimeTask(state);

            // If TryAdd finds the id taken, the unused runtime's three disposable members are
            // released before throwing. Nothing has been saved at that point.
            if (!_tasks.TryAdd(state.TaskId, runtime))
            {
                runtime.Pause.Dispose();
                runtime.Cancellation.Dispose();
                runtime.ExecutionLock.Dispose();
                throw new InvalidOperationException("تعذر إنشاء المهمة.");
            }

            // The job is saved and announced as Pending only after it is in the table, so
            // listeners reacting to the event can already find it through Get.
            await SaveAndNotifyAsync(state);

            return state;
        }

        // ============================================================
        // جلب مهمة / قائمة
        // ============================================================

        public FacebookTaskState? Get(string taskId)
        {
            ThrowIfDisposed();

            // Blank ids return null here. StartAsync and the other id-taking methods pass the id
            // straight to TryGetValue, which throws on null.
            if (string.IsNullOrWhiteSpace(taskId))
            {
                return null;
            }

            // Returns the live state object, not a copy. Changes made by the manager show up in
            // it, and changes made through it reach the next save.
            return _tasks.TryGetValue(taskId, out var runtime)
                ? runtime.State
                : null;
        }

        public List<FacebookTaskState> GetAll()
        {
            ThrowIfDisposed();

            // Takes a snapshot of the values, newest UpdatedAt first. Since every save stamps
            // UpdatedAt, the most recently changed job is at the top.
            return _tasks.Values
                .Select(x => x.State)
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        public List<FacebookTaskState> GetByAccount(string accountId)
        {
            ThrowIfDisposed();

            // Account ids compare ignoring case, matching how task ids are keyed.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return new List<FacebookTaskState>();
            }

            return _tasks.Values
                .Select(x => x.State)
                .Where(x => string.Equals(x.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        // ============================================================
        // تشغيل / إيقاف / استكمال / إلغاء
        // ============================================================

        public async Task<bool> StartAsync(
            string taskId,
            Func<FacebookTaskState, PauseController, CancellationToken, Task> executor)
        {
            ThrowIfDisposed();

            if (executor == null)
            {
                throw new ArgumentNullException(nameof(executor));
            }

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return false;
            }

            // A run that is still alive, even one blocked on the pause gate, prevents a second
            // start. The caller gets false and must use ResumeAsync instead. The claim holds that
            // place until the run is launched, so a start that overlaps this one's save is refused
            // too.
            var claim = new TaskCompletionSource();

            lock (runtime)
            {
                if (runtime.RunningTask != null && !runtime.RunningTask.IsCompleted)
                {
                    return false;
                }

                runtime.RunningTask = claim.Task;
            }

            try
            {
                // A fresh token source for each run means a cancellation issued for an earlier run
                // does not cancel this one.
                runtime.ResetCancellation();

                try
                {
                    // The gate is opened in case the job was left paused. A disposed gate throws
                    // here, and that is ignored.
                    runtime.Pause.Resume();
                }
                catch
                {
                }

                runtime.State.Status = FacebookTaskStatus.Running;
                // StartedAt keeps the first start time across restarts, while CompletedAt and
                // LastError are cleared for the new run.
                runtime.State.StartedAt ??= DateTime.Now;
                runtime.State.CompletedAt = null;
                runtime.State.LastError = string.Empty;
                runtime.State.LastMessage = "▶ تم تشغيل المهمة.";

                // The state is saved as Running before the background run exists. If the save
                // throws, the exception leaves StartAsync and nothing is launched.
                await SaveAndNotifyAsync(runtime.State);

                // The run is not awaited. StartAsync returns true as soon as the run is scheduled,
                // and its outcome is reported only through saved state and TaskChanged.
                runtime.RunningTask = Task.Run(async () =>
                {
                    await ExecuteRuntimeAsync(runtime, executor);
                });
            }
            finally
            {
                // After a failed save the finished claim lets a later start through.
                claim.TrySetResult();
            }

            return true;
        }

        public async Task<bool> PauseAsync(string taskId)
        {
            ThrowIfDisposed();

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return false;
            }

            // Only Running jobs can be paused. Closing the gate makes the executor stop at its
            // next pause check, while its background run stays alive and waits.
            if (runtime.State.Status != FacebookTaskStatus.Running)
            {
                return false;
            }

            try
            {
                runtime.Pause.Pause();
            }
            catch
            {
            }

            runtime.State.Status = FacebookTaskStatus.Paused;
            runtime.State.LastMessage = "⏸ تم إيقاف المهمة مؤقتًا.";

            await SaveAndNotifyAsync(runtime.State);

            return true;
        }

        public async Task<int> PauseAllAsync()
        {
            ThrowIfDisposed();

            int count = 0;
            // Works on a copy of the values, so jobs added or removed meanwhile don't affect the
            // loop. Each Running job is paused the same way as in PauseAsync, with its own
            // message.
            var items = _tasks.Values.ToArray();

            foreach (var runtime in items)
            {
                if (runtime.State.Status == FacebookTaskStatus.Running)
                {
                    try
                    {
                        runtime.Pause.Pause();
                    }
                    catch
                    {
                    }

                    runtime.State.Status = FacebookTaskStatus.Paused;
                    runtime.State.LastMessage = "⏸ تم إيقاف المهمة مؤقتًا بسبب إغلاق البرنامج.";

                    try
                    {
                        await SaveAndNotifyAsync(runtime.State);
                        // Only jobs whose save succeeded are counted. A job whose save threw is
                        // still Paused in memory but not counted, and the loop goes on.
                        count++;
                    }
                    catch
                    {
                    }
                }
            }

            return count;
        }

        public async Task<bool> ResumeAsync(
            string taskId,
            Func<FacebookTaskState, PauseController, CancellationToken, Task> executor)
        {
            ThrowIfDisposed();

            if (executor == null)
            {
                throw new ArgumentNullException(nameof(executor));
            }

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return false;
            }

            // For a Paused job, the gate is reopened and the status set to Running. Then the live
            // run is reused if it is still waiting at the gate, or a new one is launched with this
            // executor.
            if (runtime.State.Status == FacebookTaskStatus.Paused)
            {
                try
                {
                    runtime.Pause.Resume();
                }
                catch
                {
                }

                runtime.State.Status = FacebookTaskStatus.Running;
                runtime.State.LastMessage = "▶ تم استكمال المهمة.";

                await SaveAndNotifyAsync(runtime.State);

                // For example, a job paused while its executor sat at a pause check still has a
                // live run. EnsureRuntimeStarted then returns true without launching anything, and
                // the executor argument goes unused.
                return EnsureRuntimeStarted(runtime, executor);
            }

            // ResumePending and Pending jobs go through a full start, which returns false if an
            // earlier run is still alive. Every other status returns false.
            if (runtime.State.Status == FacebookTaskStatus.ResumePending ||
                runtime.State.Status == FacebookTaskStatus.Pending)
            {
                return await StartAsync(taskId, executor);
            }

            return false;
        }

        public async Task<bool> CancelAsync(string taskId)
        {
            ThrowIfDisposed();

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return false;
            }

            // The token is cancelled first and the gate opened second. An executor blocked on the
            // gate then wakes and sees the cancellation, and a wait that isn't watching this token
            // is released too.
            try
            {
                runtime.Cancellation.Cancel();
            }
            catch
            {
            }

            try
            {
                runtime.Pause.Resume();
            }
            catch
            {
            }

            // The status becomes Cancelled whatever it was, finished jobs included. A live run
            // that then hits the cancelled token saves Cancelled again from ExecuteRuntimeAsync.
            runtime.State.Status = FacebookTaskStatus.Cancelled;
            runtime.State.CompletedAt = DateTime.Now;
            runtime.State.LastMessage = "■ تم إلغاء المهمة.";

            await SaveAndNotifyAsync(runtime.State);

            return true;
        }

        public async Task<int> CancelAllAsync()
        {
            ThrowIfDisposed();

            int count = 0;
            var items = _tasks.Values.ToArray();

            foreach (var runtime in items)
            {
                // Unlike CancelAsync, this cancels only unfinished jobs. As in PauseAllAsync, the
                // count includes only jobs whose save succeeded.
                if (runtime.State.Status == FacebookTaskStatus.Pending ||
                    runtime.State.Status == FacebookTaskStatus.Running ||
                    runtime.State.Status == FacebookTaskStatus.Paused ||
                    runtime.State.Status == FacebookTaskStatus.ResumePending)
                {
                    try
                    {
                        runtime.Cancellation.Cancel();
                    }
                    catch
                    {
                    }

                    try
                    {
                        runtime.Pause.Resume();
                    }
                    catch
                    {
                    }

                    runtime.State.Status = FacebookTaskStatus.Cancelled;
                    runtime.State.CompletedAt = DateTime.Now;
                    runtime.State.LastMessage = "■ تم إلغاء المهمة.";

                    try
                    {
                        await SaveAndNotifyAsync(runtime.State);
                        count++;
                    }
                    catch
                    {
                    }
                }
            }

            return count;
        }

        // ============================================================
        // حذف / تحديث
        // ============================================================

        public async Task DeleteAsync(string taskId)
        {
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(taskId))
            {
                return;
            }

            // Removal comes first, so no other call can find the job while it is being torn down.
            if (_tasks.TryRemove(taskId, out var runtime))
            {
                try
                {
                    runtime.Cancellation.Cancel();
                }
                catch
                {
                }

                try
                {
                    runtime.Pause.Resume();
                }
                catch
                {
                }

                // The run is awaited before the gate, token source and lock it uses are disposed.
                // Any cancellation save that run makes therefore happens before the stored record
                // is deleted below.
                try
                {
                    if (runtime.RunningTask != null)
                    {
                        await runtime.RunningTask;
                    }
                }
                catch
                {
                }

                try
                {
                    runtime.Pause.Dispose();
                }
                catch
                {
                }

                try
                {
                    runtime.Cancellation.Dispose();
                }
                catch
                {
                }

                try
                {
                    runtime.ExecutionLock.Dispose();
                }
                catch
                {
                }
            }

            // The stored record is deleted even when the id was not in memory, so records unknown
            // to this session can still be removed.
            await _persistence.DeleteAsync(taskId);
        }

        public async Task UpdateAsync(
            string taskId,
            Action<FacebookTaskState> update)
        {
            ThrowIfDisposed();

            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return;
            }

            // The delegate changes the shared state directly, with no lock, and the result is then
            // saved and announced. For an unknown id the method returns silently and the delegate
            // never runs.
            update(runtime.State);

            await SaveAndNotifyAsync(runtime.State);
        }

        public async Task WaitIfPausedAsync(string taskId, CancellationToken cancellationToken)
        {
            ThrowIfDisposed();

            // Lets an executor that knows only the task id wait at the gate. An unknown id returns
            // at once instead of waiting.
            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return;
            }

            await runtime.Pause.WaitIfPausedAsync(cancellationToken);
        }

        // ============================================================
        // تشغيل داخلي
        // ============================================================

        private async Task ExecuteRuntimeAsync(
            RuntimeTask runtime,
            Func<FacebookTaskState, PauseController, CancellationToken, Task> executor)
        {
            // The token is read once, so this run keeps the token it started with even after
            // ResetCancellation replaces the source for another run.
            var token = runtime.Cancellation.Token;

            try
            {
                // The lock allows one run per job at a time, so a run launched while an earlier
                // one is finishing waits here. Cancellation during this wait throws before the
                // inner try, so Release is reached only when the lock was actually taken.
                await runtime.ExecutionLock.WaitAsync(token);

                try
                {
                    // A job paused between launch and this point waits at the gate before the
                    // executor is called.
                    await runtime.Pause.WaitIfPausedAsync(token);

                    await executor(runtime.State, runtime.Pause, token);

                    // An executor that returns normally after cancellation is still routed to the
                    // cancellation handler below.
                    token.ThrowIfCancellationRequested();

                    // If the executor returns while the job is marked Paused, the job stays Paused
                    // instead of being reported Completed.
                    if (runtime.State.Status == FacebookTaskStatus.Paused)
                    {
                        runtime.State.LastMessage = "⏸ المهمة محفوظة ومتوقفة مؤقتًا.";
                        await SaveAndNotifyAsync(runtime.State);
                        return;
                    }

                    // A Cancelled status set without the token firing, for example through
                    // UpdateAsync, ends the run with no further save.
                    if (runtime.State.Status == FacebookTaskStatus.Cancelled)
                    {
                        return;
                    }

                    runtime.State.Status = FacebookTaskStatus.Completed;
                    runtime.State.CompletedAt = DateTime.Now;
                    runtime.State.LastMessage = "✅ اكتملت المهمة.";

                    // A save that throws here lands in the general handler below and turns the job
                    // into Failed.
                    await SaveAndNotifyAsync(runtime.State);
                }
                finally
                {
                    try
                    {
                        runtime.ExecutionLock.Release();
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation that arrives while the job is Paused keeps it Paused; otherwise
                // the job is recorded as Cancelled. The saves in these handlers swallow errors
                // because StartAsync does not await the run to see them.
                if (runtime.State.Status == FacebookTaskStatus.Paused)
                {
                    runtime.State.LastMessage = "⏸ المهمة متوقفة مؤقتًا.";

                    try
                    {
                        await SaveAndNotifyAsync(runtime.State);
                    }
                    catch
                    {
                    }

                    return;
                }

                runtime.State.Status = FacebookTaskStatus.Cancelled;
                runtime.State.CompletedAt = DateTime.Now;
                runtime.State.LastMessage = "■ تم إلغاء المهمة.";

                try
                {
                    await SaveAndNotifyAsync(runtime.State);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                if (runtime.State.Status == FacebookTaskStatus.Paused)
                {
                    runtime.State.LastMessage = "⏸ المهمة متوقفة مؤقتًا.";

                    try
                    {
                        await SaveAndNotifyAsync(runtime.State);
                    }
                    catch
                    {
                    }

                    return;
                }

                // Any other exception marks the job Failed. LastError keeps the full exception
                // text, while LastMessage shows only its message.
                runtime.State.Status = FacebookTaskStatus.Failed;
                runtime.State.LastError = ex.ToString();
                runtime.State.LastMessage = "❌ فشلت المهمة: " + ex.Message;

                try
                {
                    await SaveAndNotifyAsync(runtime.State);
                }
                catch
                {
                }
            }
        }

        private bool EnsureRuntimeStarted(
            RuntimeTask runtime,
            Func<FacebookTaskState, PauseController, CancellationToken, Task> executor)
        {
            // A live run is reused, because it is waiting at the gate and carries on after the
            // Resume that ResumeAsync has just done.
            if (runtime.RunningTask != null && !runtime.RunningTask.IsCompleted)
            {
                return true;
            }

            try
            {
                // Unlike StartAsync, this path leaves StartedAt and LastError untouched and only
                // replaces the token before launching. It returns false only when setting up the
                // run throws.
                runtime.ResetCancellation();

                runtime.RunningTask = Task.Run(async () =>
                {
                    await ExecuteRuntimeAsync(runtime, executor);
                });

                return true;
            }
            catch
            {
                return false;
            }
        }

        private async Task SaveAndNotifyAsync(FacebookTaskState state)
        {
            // Every save stamps UpdatedAt, which is the sort key for all the list methods.
            state.UpdatedAt = DateTime.Now;

            // Guards against a null Data, which an UpdateAsync delegate can set.
            if (state.Data == null)
            {
                state.Data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // Persistence errors propagate to the caller. Listener errors are swallowed, so a
            // throwing handler doesn't turn an already saved change into a failed call.
            await _persistence.SaveAsync(state);

            try
            {
                TaskChanged?.Invoke(state);
            }
            catch
            {
            }
        }

        // ============================================================
        // دوال صفحة الإدارة
        // ============================================================

        /// <summary>
        /// المهام الجارية حاليًا
        /// </summary>
        public List<FacebookTaskState> GetRunningTasks()
        {
            ThrowIfDisposed();

            return _tasks.Values
                .Select(x => x.State)
                .Where(x => x.Status == FacebookTaskStatus.Running)
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        /// <summary>
        /// المهام المتوقفة مؤقتًا
        /// </summary>
        public List<FacebookTaskState> GetPausedTasks()
        {
            ThrowIfDisposed();

            // ResumePending jobs are listed here together with the paused ones, as well as in
            // GetResumePendingTasks.
            return _tasks.Values
                .Select(x => x.State)
                .Where(x =>
                    x.Status == FacebookTaskStatus.Paused ||
                    x.Status == FacebookTaskStatus.ResumePending)
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        /// <summary>
        /// المهام الجاهزة للاستكمال
        /// </summary>
        public List<FacebookTaskState> GetResumePendingTasks()
        {
            ThrowIfDisposed();

            return _tasks.Values
                .Select(x => x.State)
                .Where(x => x.Status == FacebookTaskStatus.ResumePending)
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        /// <summary>
        /// وضع علامة على مهمة لاستكمالها لاحقًا
        /// </summary>
        public async Task<bool> MarkForResumeAsync(string taskId)
        {
            ThrowIfDisposed();

            if (!_tasks.TryGetValue(taskId, out var runtime))
            {
                return false;
            }

            // Finished jobs are refused. Any other status, Running included, becomes ResumePending
            // without touching the gate or the token.
            if (runtime.State.Status == FacebookTaskStatus.Completed ||
                runtime.State.Status == FacebookTaskStatus.Failed ||
                runtime.State.Status == FacebookTaskStatus.Cancelled)
            {
                return false;
            }

            // For example, marking a Running job leaves its run alive. A later ResumeAsync then
            // goes to StartAsync, which returns false until that run ends.
            runtime.State.Status = FacebookTaskStatus.ResumePending;
            runtime.State.LastMessage = "🔄 المهمة جاهزة للاستكمال.";

            await SaveAndNotifyAsync(runtime.State);

            return true;
        }

        // ============================================================
        // Dispose
        // ============================================================

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before cleanup, so every public method throws
            // ObjectDisposedException from here on, while a repeated Dispose returns early above.
            _disposed = true;

            var items = _tasks.Values.ToArray();

            // The first pass cancels every token and opens every gate so that waiting runs wake
            // up. Only the second pass disposes the handles.
            foreach (var runtime in items)
            {
                try
                {
                    runtime.Cancellation.Cancel();
                }
                catch
                {
                }

                try
                {
                    runtime.Pause.Resume();
                }
                catch
                {
                }
            }

            foreach (var runtime in items)
            {
                try
                {
                    runtime.Pause.Dispose();
                }
                catch
                {
                }

                try
                {
                    runtime.Cancellation.Dispose();
                }
                catch
                {
                }

                try
                {
                    runtime.ExecutionLock.Dispose();
                }
                catch
                {
                }
            }

            // Clearing the table drops the jobs from memory only. Their stored records remain as
            // last saved.
            _tasks.Clear();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FacebookTaskManager));
            }
        }

        // ============================================================
        // بيانات تشغيل المهمة
        // ============================================================

        private sealed class RuntimeTask
        {
            /// <summary>
            /// Bundles everything one job needs at run time: the shared State, a token source
            /// replaced for each run, a pause gate and single-run lock that live as long as the
            /// job, and the current background run.
            /// </summary>
            public RuntimeTask(FacebookTaskState state)
            {
                State = state ?? throw new ArgumentNullException(nameof(state));
                Cancellation = new CancellationTokenSource();
                Pause = new PauseController();
            }

            public FacebookTaskState State { get; }
            public CancellationTokenSource Cancellation { get; private set; }
            public PauseController Pause { get; }
            public Task? RunningTask { get; set; }
            /// <summary>
            /// With a single slot, ExecuteRuntimeAsync runs of the same job never overlap.
            /// </summary>
            public SemaphoreSlim ExecutionLock { get; } = new SemaphoreSlim(1, 1);

            public void ResetCancellation()
            {
                try
                {
                    // The old source is disposed before it is replaced. A disposal error is
                    // ignored, so a new source is always set.
                    Cancellation.Dispose();
                }
                catch
                {
                }

                Cancellation = new CancellationTokenSource();
            }
        }
    }
}
