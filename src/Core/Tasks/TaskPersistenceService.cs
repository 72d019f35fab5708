/*
 * Keeps each publishing task's state as an indented JSON file, named after its task ID, in a
 * Data/Tasks folder under the application's base directory. A save writes a .tmp file first,
 * copies the current file to .bak, then moves the temp file into place, all under one semaphore,
 * so saves and deletes from this instance never interleave. A load reads the main file and falls
 * back to the .bak copy when the main file is missing, empty or unreadable. At startup, tasks left
 * Running or Paused are rewritten as Paused or ResumePending, depending on AutoResume, and handed
 * back to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeRo.Core.Tasks
{
    /// <summary>
    /// خدمة حفظ واستعادة المهام مع حماية من الملفات الناقصة أو التالفة.
    /// تكتب JSON مؤقتًا ثم تستبدل الملف الحقيقي حتى لا يتكسر عند إغلاق البرنامج.
    /// </summary>
    public sealed class TaskPersistenceService : IDisposable
    {
        /// <summary>
        /// Fixed by the constructor to BaseDirectory/Data/Tasks; every main, .bak and .tmp path is
        /// built inside it.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Used for both writing and reading, so saved files always round-trip; reading ignores
        /// property-name case, and null properties are left out when writing.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// One holder at a time: SaveAsync and DeleteAsync take it so their file swaps on the same
        /// instance run one after another; loads do not take it.
        /// </summary>
        private readonly SemaphoreSlim _ioLock = new(1, 1);
        private bool _disposed;

        /// <summary>
        /// Creates the folder up front; SaveAsync and LoadAllAsync create it again in case it was
        /// removed while running.
        /// </summary>
        public TaskPersistenceService()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _directory = Path.Combine(baseDir, "Data", "Tasks");
            Directory.CreateDirectory(_directory);
        }

        public string DirectoryPath => _directory;

        /// <summary>
        /// Throws on a blank ID, unlike the public load, delete and query methods, which check for
        /// blank IDs first and return early.
        /// </summary>
        private string GetFilePath(string taskId)
        {
            if (string.IsNullOrWhiteSpace(taskId))
                throw new ArgumentException("Task ID مطلوب.", nameof(taskId));

            // Each character the platform forbids in file names becomes an underscore, e.g. ID
            // "a/b" maps to "a_b.json".
            foreach (var ch in Path.GetInvalidFileNameChars())
                taskId = taskId.Replace(ch, '_');

            return Path.Combine(_directory, $"{taskId}.json");
        }

        private static string GetTempPath(string path)
        {
            return path + ".tmp";
        }

        private static string GetBackupPath(string path)
        {
            return path + ".bak";
        }

        public async Task SaveAsync(FacebookTaskState state)
        {
            ThrowIfDisposed();

            if (state == null)
                throw new ArgumentNullException(nameof(state));

            if (string.IsNullOrWhiteSpace(state.TaskId))
                throw new ArgumentException("Task ID مطلوب.", nameof(state));

            // Set before serializing so the stored copy carries the save time that LoadAllAsync
            // sorts by.
            state.UpdatedAt = DateTime.Now;

            var path = GetFilePath(state.TaskId);
            var tempPath = GetTempPath(path);
            var backupPath = GetBackupPath(path);

            // Serialized before taking the lock, so the lock is held only for file work, and a
            // serialization error leaves the files untouched.
            var json = JsonSerializer.Serialize(state, _jsonOptions);

            await _ioLock.WaitAsync();

            try
            {
                Directory.CreateDirectory(_directory);

                await File.WriteAllTextAsync(tempPath, json, Encoding.UTF8);

                if (!File.Exists(tempPath))
                    throw new IOException("تعذر إنشاء ملف الحفظ المؤقت.");

                // The previous good copy goes to .bak first; if a crash comes between the delete
                // and the move below, LoadAsync can still recover from it.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Copy(path, backupPath, true);
                    }
                    catch
                    {
                        // لا نوقف الحفظ إذا فشل إنشاء نسخة احتياطية.
                    }
                }

                // If this delete fails silently, the Move below throws because the target still
                // exists; the old file then stays as it was and the finally block removes the temp
                // file.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                        // نكمل بالمحاولة التالية إذا الملف مقفول مؤقتًا.
                    }
                }

                File.Move(tempPath, path);
            }
            finally
            {
                // Runs after every attempt, so a failed write or move leaves no .tmp behind; after
                // a successful move the temp file no longer exists. It runs before the lock is
                // released, so it never removes the temp file of the next save.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // تجاهل.
                }

                _ioLock.Release();
            }
        }

        /// <summary>
        /// Returns null, not an exception, for a blank ID or when neither the main file nor the
        /// backup yields a state.
        /// </summary>
        public async Task<FacebookTaskState?> LoadAsync(string taskId)
        {
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(taskId))
                return null;

            var path = GetFilePath(taskId);

            if (File.Exists(path))
            {
                var primary = await TryReadStateAsync(path);

                if (primary != null)
                    return primary;
            }

            var backupPath = GetBackupPath(path);

            if (File.Exists(backupPath))
            {
                return await TryReadStateAsync(backupPath);
            }

            return null;
        }

        /// <summary>
        /// Any read or parse error becomes null, so one damaged file never stops LoadAsync or
        /// LoadAllAsync.
        /// </summary>
        private async Task<FacebookTaskState?> TryReadStateAsync(string path)
        {
            try
            {
                var json = await File.ReadAllTextAsync(path, Encoding.UTF8);

                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var state = JsonSerializer.Deserialize<FacebookTaskState>(json, _jsonOptions);

                if (state == null)
                    return null;

                // A file without a TaskId takes it from its own name, e.g. "a_b.json" yields
                // "a_b".
                if (string.IsNullOrWhiteSpace(state.TaskId))
                    state.TaskId = Path.GetFileNameWithoutExtension(path);

                return state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Files that fail to parse are skipped; the result is sorted newest UpdatedAt first.
        /// </summary>
        public async Task<List<FacebookTaskState>> LoadAllAsync()
        {
            ThrowIfDisposed();

            Directory.CreateDirectory(_directory);

            var result = new List<FacebookTaskState>();
            string[] files;

            try
            {
                // Only names ending in .json match, so .bak and .tmp files are not loaded as
                // separate tasks.
                files = Directory.GetFiles(_directory, "*.json");
            }
            catch
            {
                return result;
            }

            foreach (var file in files)
            {
                var state = await TryReadStateAsync(file);

                if (state != null)
                    result.Add(state);
            }

            return result
                .OrderByDescending(x => x.UpdatedAt)
                .ToList();
        }

        /// <summary>
        /// Removes the main, backup and temp files under the lock; a file that is missing or cannot
        /// be deleted is skipped silently.
        /// </summary>
        public async Task DeleteAsync(string taskId)
        {
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(taskId))
                return;

            var path = GetFilePath(taskId);
            var backupPath = GetBackupPath(path);
            var tempPath = GetTempPath(path);

            await _ioLock.WaitAsync();

            try
            {
                TryDeleteFile(path);
                TryDeleteFile(backupPath);
                TryDeleteFile(tempPath);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Each changed task is saved again, which refreshes its UpdatedAt; the returned list keeps
        /// the order from before those saves, and a failing save stops the loop with an exception.
        /// </summary>
        public async Task<List<FacebookTaskState>> PrepareForApplicationStartupAsync()
        {
            ThrowIfDisposed();

            var tasks = await LoadAllAsync();

            foreach (var task in tasks)
            {
                if (task.Status == FacebookTaskStatus.Running ||
                    task.Status == FacebookTaskStatus.Paused)
                {
                    // Without AutoResume an interrupted task is parked as Paused, so it does not
                    // start again on its own.
                    if (!task.AutoResume)
                    {
                        task.Status = FacebookTaskStatus.Paused;
                        task.LastMessage = "تم إيقاف المهمة عند إغلاق البرنامج.";
                        await SaveAsync(task);
                    }
                    else
                    {
                        task.Status = FacebookTaskStatus.ResumePending;
                        task.LastMessage = "تم العثور على مهمة غير مكتملة بعد إغلاق البرنامج. جاهزة للاستكمال.";
                        // Keeps the step the task reached; only a blank step is replaced with the
                        // marker "ResumePending".
                        task.CurrentStep = string.IsNullOrWhiteSpace(task.CurrentStep)
                            ? "ResumePending"
                            : task.CurrentStep;

                        await SaveAsync(task);
                    }
                }
            }

            return tasks;
        }

        /// <summary>
        /// Saves one by one in the order given; null entries are skipped, and the first failing
        /// save stops the rest.
        /// </summary>
        public async Task SaveAllAsync(IEnumerable<FacebookTaskState> states)
        {
            ThrowIfDisposed();

            if (states == null)
                return;

            foreach (var state in states)
            {
                if (state == null)
                    continue;

                await SaveAsync(state);
            }
        }

        /// <summary>
        /// Deletes every .tmp file in the folder whatever its age, including any left by an
        /// interrupted save.
        /// </summary>
        public void CleanupTemporaryFiles()
        {
            ThrowIfDisposed();

            try
            {
                if (!Directory.Exists(_directory))
                    return;

                foreach (var tmp in Directory.GetFiles(_directory, "*.tmp"))
                {
                    TryDeleteFile(tmp);
                }
            }
            catch
            {
                // تجاهل.
            }
        }

        public void CleanupOldTemporaryFiles(TimeSpan maxAge)
        {
            ThrowIfDisposed();

            try
            {
                if (!Directory.Exists(_directory))
                    return;

                // Example: with maxAge of one hour at 10:00 the cutoff is 09:00, so a .tmp last
                // written at 08:30 is deleted and one written at 09:30 is kept.
                var cutoff = DateTime.Now.Subtract(maxAge);

                foreach (var tmp in Directory.GetFiles(_directory, "*.tmp"))
                {
                    try
                    {
                        var lastWrite = File.GetLastWriteTime(tmp);

                        if (lastWrite < cutoff)
                            TryDeleteFile(tmp);
                    }
                    catch
                    {
                        // تجاهل.
                    }
                }
            }
            catch
            {
                // تجاهل.
            }
        }

        /// <summary>
        /// After Dispose this returns false instead of throwing, and the same goes for a blank ID.
        /// </summary>
        public bool Exists(string taskId)
        {
            if (_disposed)
                return false;

            if (string.IsNullOrWhiteSpace(taskId))
                return false;

            return File.Exists(GetFilePath(taskId));
        }

        /// <summary>
        /// Returns 0 for a missing file, a blank ID, any error or after Dispose, so 0 does not tell
        /// an empty file from an absent one.
        /// </summary>
        public long GetFileSize(string taskId)
        {
            if (_disposed)
                return 0;

            if (string.IsNullOrWhiteSpace(taskId))
                return 0;

            try
            {
                var path = GetFilePath(taskId);

                if (!File.Exists(path))
                    return 0;

                return new FileInfo(path).Length;
            }
            catch
            {
                return 0;
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // تجاهل.
            }
        }

        /// <summary>
        /// Safe to call more than once; the flag set first makes every later ThrowIfDisposed call
        /// fail.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            try
            {
                _ioLock.Dispose();
            }
            catch
            {
                // تجاهل.
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(TaskPersistenceService));
        }
    }
}
