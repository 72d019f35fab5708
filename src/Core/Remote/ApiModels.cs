/*
 * Holds the shapes of the remaining requests and replies of the remote service: sign-in,
 * registration and recovery, the current user, groups, the publishing queue and schedules. Like
 * RemoteTaskAccountModels.cs they carry data only; replies bind to these PascalCase names without
 * regard to case, and ScheduleCreateRequest is sent with these names as they are.
 */
using System.Collections.Generic;

namespace FenbeRo.Core.Remote
{
    public sealed class ApiUser
    {
        public string? Status { get; set; }

        public string? Plan { get; set; }
    }

    public sealed class ApiLoginResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public string? Token { get; set; }

        public ApiUser? User { get; set; }
    }

    public sealed class ApiRegisterResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public string? Message { get; set; }
    }

    public sealed class ApiMeResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public ApiUser? User { get; set; }
    }

    public sealed class ApiForgotPasswordResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public string? SecurityQuestion { get; set; }
    }

    public sealed class ApiVerifySecurityAnswerResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }
    }

    public sealed class ApiGroup
    {
        public string GroupId { get; set; } = string.Empty;

        public string GroupName { get; set; } = string.Empty;

        public string GroupUrl { get; set; } = string.Empty;
    }

    public sealed class ApiGroupsResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public List<ApiGroup>? Groups { get; set; }
    }

    public sealed class ApiPostsResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }
    }

    /// <summary>
    /// One queued publishing job. The queue list fills only the first fields; the claim reply
    /// carries the whole job.
    /// </summary>
    public sealed class ApiQueueJob
    {
        public int QueueId { get; set; }

        public string? GroupName { get; set; }

        public string? GroupId { get; set; }

        public string? GroupUrl { get; set; }

        public string? Content { get; set; }

        public string? ImageUrl { get; set; }

        public int? FacebookAccountId { get; set; }
    }

    public sealed class ApiQueueResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public List<ApiQueueJob>? Jobs { get; set; }

        public string? ServerTime { get; set; }
    }

    public sealed class ApiClaimResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public ApiQueueJob? Job { get; set; }
    }

    public sealed class ApiQueueResultResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }
    }

    public sealed class ScheduleItem
    {
        public int PostId { get; set; }

        public string? Title { get; set; }

        public string? Status { get; set; }

        public string? ScheduledAt { get; set; }
    }

    public sealed class ApiScheduleListResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public List<ScheduleItem>? Schedules { get; set; }
    }

    public sealed class ScheduleCreateRequest
    {
        public string PublishMode { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Content { get; set; } = string.Empty;

        public string ImageUrl { get; set; } = string.Empty;

        public string PostType { get; set; } = string.Empty;

        public string ScheduledAt { get; set; } = string.Empty;

        public int IntervalSeconds { get; set; }

        public bool RandomInterval { get; set; }

        public int RandomMinSeconds { get; set; }

        public int RandomMaxSeconds { get; set; }

        public List<string> AccountKeys { get; set; } = new();

        public List<string> GroupFacebookIds { get; set; } = new();
    }

    public sealed class ApiScheduleCreateResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public int JobsCount { get; set; }
    }

    /// <summary>
    /// Sent whole by ApiClient.UpdateScheduleAsync; no caller fills it yet.
    /// </summary>
    public sealed class ScheduleUpdateRequest
    {
    }

    public sealed class ApiScheduleUpdateResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }
    }

    public sealed class ApiScheduleActionResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }
    }
}
