/*
 * Keeps lists of collected groups as indented JSON files in a per-user local app-data folder, one
 * file per list name. SaveAsync writes a list to a temporary file and renames it onto the target
 * while holding a single-slot semaphore. LoadAsync reads a file back and turns a missing, blank or
 * unreadable file into an empty list. SaveAllCategoriesAsync splits one collection into category
 * lists by privacy, posting permission, join requirement and approval requirement, then writes
 * every list through SaveAsync, so the same group can appear in several files.
 */
using System.IO;
using System.Text.Json;
using FenbeRo.Platforms.Facebook.Models;

namespace FenbeRo.Platforms.Facebook.Services
{
    public sealed class FacebookGroupExtractionStorageService
    {
        /// <summary>
        /// Fixed in the constructor under LocalApplicationData and created there, so later writes
        /// never fail for a missing folder; GetPath joins file names under it without checking
        /// them.
        /// </summary>
        private readonly string _rootDirectory;

        /// <summary>
        /// Case-insensitive property matching lets LoadAsync read files whose property names differ
        /// in casing from the model.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true
            };

        /// <summary>
        /// Single-slot semaphore: only one SaveAsync on this instance can be inside the write,
        /// delete and rename steps at a time.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public FacebookGroupExtractionStorageService()
        {
            _rootDirectory =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "FenbeRo",
                    "FacebookGroups");

            Directory.CreateDirectory(_rootDirectory);
        }

        private string GetPath(string fileName)
        {
            return Path.Combine(_rootDirectory, fileName);
        }

        public string RootDirectory => _rootDirectory;

        // =====================================================================
        // SAVE
        // =====================================================================

        public async Task SaveAsync(
            string fileName,
            IEnumerable<FacebookGroupInfo> groups)
        {
            // A null, empty or whitespace name throws before anything is serialised or written.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException(
                    "اسم الملف مطلوب.",
                    nameof(fileName));
            }

            // Copies the input once, so a lazy sequence is enumerated only here; a null sequence
            // saves an empty JSON array.
            var list = new List<FacebookGroupInfo>(
                groups ?? Array.Empty<FacebookGroupInfo>());

            var path = GetPath(fileName);
            var temp = path + ".tmp";

            // Serialising happens before waiting on the lock, so the locked section holds file
            // operations only.
            var json = JsonSerializer.Serialize(list, _jsonOptions);

            await _lock.WaitAsync();
            try
            {
                // The full text goes to the .tmp file first, so the target is only ever replaced
                // by a completely written file.
                await File.WriteAllTextAsync(temp, json);

                // The File.Move below is called without overwrite, so an existing target must be
                // removed first; if that delete fails it is swallowed and the Move throws instead.
                if (File.Exists(path))
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                File.Move(temp, path);
            }
            finally
            {
                // Runs whether the rename succeeded or not; after a successful Move the .tmp no
                // longer exists, so this only removes what a failed write left behind. It runs
                // before the lock is released, so it never removes the next save's .tmp.
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                    // ignore
                }

                _lock.Release();
            }
        }

        // =====================================================================
        // LOAD
        // =====================================================================

        public async Task<List<FacebookGroupInfo>> LoadAsync(string fileName)
        {
            var path = GetPath(fileName);

            // A missing file gives an empty list and creates nothing on disk.
            if (!File.Exists(path))
            {
                return new List<FacebookGroupInfo>();
            }

            try
            {
                var json = await File.ReadAllTextAsync(path);

                return JsonSerializer.Deserialize<List<FacebookGroupInfo>>(
                    json,
                    _jsonOptions) ?? new List<FacebookGroupInfo>();
            }
            catch
            {
                // Any read or parse error also yields an empty list, as does a file holding JSON
                // null, so callers can't tell a damaged file from a missing one.
                return new List<FacebookGroupInfo>();
            }
        }

        // =====================================================================
        // SAVE ALL CATEGORIES
        // =====================================================================

        public async Task SaveAllCategoriesAsync(
            IEnumerable<FacebookGroupInfo> groups)
        {
            var all = new List<FacebookGroupInfo>(
                groups ?? Array.Empty<FacebookGroupInfo>());

            var open = new List<FacebookGroupInfo>();
            var closed = new List<FacebookGroupInfo>();

            var openPosting = new List<FacebookGroupInfo>();
            var closedPosting = new List<FacebookGroupInfo>();

            var joinRequired = new List<FacebookGroupInfo>();
            var adminApproval = new List<FacebookGroupInfo>();

            // The checks are independent ifs, not else-ifs: a group that is Open, allows posting
            // and needs admin approval lands in Open, OpenPosting and AdminApproval. Enum values
            // other than the ones tested put a group only in All.
            foreach (var item in all)
            {
                if (item.Privacy == FacebookGroupPrivacy.Open)
                {
                    open.Add(item);
                }

                if (item.Privacy == FacebookGroupPrivacy.Closed)
                {
                    closed.Add(item);
                }

                if (item.PostingPermission ==
                    FacebookGroupPostingPermission.Open)
                {
                    openPosting.Add(item);
                }

                if (item.PostingPermission ==
                    FacebookGroupPostingPermission.Closed)
                {
                    closedPosting.Add(item);
                }

                if (item.JoinRequirement ==
                    FacebookGroupJoinRequirement.JoinRequired)
                {
                    joinRequired.Add(item);
                }

                if (item.ApprovalRequirement ==
                    FacebookGroupApprovalRequirement.AdminApprovalRequired)
                {
                    adminApproval.Add(item);
                }
            }

            // Each call takes the lock on its own, so the seven files are replaced one after
            // another rather than as one unit; All.json holds every group.
            await SaveAsync("All.json", all);

            await SaveAsync("Open.json", open);
            await SaveAsync("Closed.json", closed);

            await SaveAsync("OpenPosting.json", openPosting);
            await SaveAsync("ClosedPosting.json", closedPosting);

            await SaveAsync("JoinRequired.json", joinRequired);
            await SaveAsync("AdminApproval.json", adminApproval);
        }
    }
}
