/*
 * Mutable record of one job as it is stored and passed to listeners: identity, owning account,
 * counters, progress text, a free-form Data map with case-insensitive keys, and timestamps. It
 * also offers derived values that show which actions currently apply.
 */
using System;
using System.Collections.Generic;

namespace FenbeRo.Core.Tasks
{
    public sealed class FacebookTaskState
    {
        public string TaskId { get; set; } = Guid.NewGuid().ToString("N");

        public FacebookTaskType Type { get; set; } = FacebookTaskType.Publish;

        public FacebookTaskStatus Status { get; set; } = FacebookTaskStatus.Pending;

        public string AccountId { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Only TotalCount and ProcessedCount feed ProgressPercent; the success and failure counts
        /// are kept separately.
        /// </summary>
        public int TotalCount { get; set; }
        public int ProcessedCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }

        public string CurrentUrl { get; set; } = string.Empty;
        public string CurrentStep { get; set; } = string.Empty;
        public string LastMessage { get; set; } = string.Empty;
        public string LastError { get; set; } = string.Empty;

        public Dictionary<string, string> Data { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }

        public bool AutoResume { get; set; } = true;
        public int RetryCount { get; set; }

        public double ProgressPercent
        {
            get
            {
                // A zero or negative total gives 0 instead of dividing by zero. Otherwise the
                // ratio is clamped to 0..100, so 10 of 40 gives 25 and 50 of 40 gives 100.
                if (TotalCount <= 0)
                {
                    return 0;
                }

                var value = (double)ProcessedCount / TotalCount * 100.0;
                if (value < 0) return 0;
                if (value > 100) return 100;
                return value;
            }
        }

        public bool IsFinished =>
            Status == FacebookTaskStatus.Completed ||
            Status == FacebookTaskStatus.Failed ||
            Status == FacebookTaskStatus.Cancelled;

        public bool CanStart =>
            Status == FacebookTaskStatus.Pending ||
            Status == FacebookTaskStatus.ResumePending;

        public bool CanPause =>
            Status == FacebookTaskStatus.Running;

        /// <summary>
        /// ResumeAsync also accepts Pending jobs, which this flag leaves out.
        /// </summary>
        public bool CanResume =>
            Status == FacebookTaskStatus.Paused ||
            Status == FacebookTaskStatus.ResumePending;

        public bool CanCancel =>
            Status == FacebookTaskStatus.Pending ||
            Status == FacebookTaskStatus.Running ||
            Status == FacebookTaskStatus.Paused ||
            Status == FacebookTaskStatus.ResumePending;

        public override string ToString()
        {
            // Falls back to the id when Name is blank.
            return string.IsNullOrWhiteSpace(Name) ? TaskId : Name;
        }
    }
}
