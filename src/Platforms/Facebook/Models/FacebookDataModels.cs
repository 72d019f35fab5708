/*
 * The Facebook records the program keeps as JSON: accounts, publishing targets, extracted groups,
 * search results, people, post interactions, group and page analyses, and the safety limits. They
 * carry data only. A record that is later found again by its Id gets a new one when created.
 */
using System;
using System.Collections.Generic;

namespace FenbeRo.Platforms.Facebook.Models
{
    public sealed class FacebookAccount
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        public bool IsCurrent { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime LastUsedAt { get; set; }

        public DateTime LastSearchAt { get; set; }

        public int SearchCount { get; set; }

        public string ProfilePath { get; set; } = string.Empty;

        public string Notes { get; set; } = string.Empty;

        public bool IsLoggedIn { get; set; }

        public DateTime? LastLoginCheckAt { get; set; }
    }

    public sealed class FacebookTarget
    {
        public string Id { get; set; } = string.Empty;

        public FacebookTargetType Type { get; set; } = FacebookTargetType.Group;

        public string Name { get; set; } = string.Empty;

        public string FacebookId { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string SourceKeyword { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;

        public DateTime LastSeenAt { get; set; }

        public bool IsActive { get; set; } = true;

        public bool IsFavorite { get; set; }

        public bool IsPublicGroup { get; set; }

        public bool IsPrivateGroup { get; set; }

        public bool PostingAllowed { get; set; }

        public bool AllowPublishing { get; set; } = true;

        public int MembersCount { get; set; }

        public string Category { get; set; } = string.Empty;

        public string Tags { get; set; } = string.Empty;

        public string Location { get; set; } = string.Empty;

        public string City { get; set; } = string.Empty;

        public string Region { get; set; } = string.Empty;

        public int PublishCount { get; set; }

        public int PublishFailureCount { get; set; }

        public DateTime? LastPublishedAt { get; set; }

        public bool IsUsedForPublishing { get; set; }

        public string PostingStatus { get; set; } = string.Empty;

        public DateTime? LastUpdatedAt { get; set; }
    }

    public sealed class FacebookGroupInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string DetectionSource { get; set; } = string.Empty;

        public DateTime ExtractedAt { get; set; }

        public FacebookGroupPrivacy Privacy { get; set; }

        public FacebookGroupPostingPermission PostingPermission { get; set; }

        public bool? CanCurrentUserPost { get; set; }

        public FacebookGroupJoinRequirement JoinRequirement { get; set; }

        public bool? RequiresJoin { get; set; }

        public FacebookGroupApprovalRequirement ApprovalRequirement { get; set; }

        public bool? RequiresAdminApproval { get; set; }

        public Dictionary<string, string> RawSignals { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class FacebookSearchResult
    {
        public string Keyword { get; set; } = string.Empty;

        public FacebookSearchType Type { get; set; }

        public string Name { get; set; } = string.Empty;

        public string FacebookId { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string SourceAccountId { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
    }

    public sealed class FacebookPerson
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string FacebookId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string ProfileUrl { get; set; } = string.Empty;

        public PersonSourceType SourceType { get; set; }

        public string SourceUrl { get; set; } = string.Empty;

        public string SourceAccountId { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;

        public string SourceName { get; set; } = string.Empty;
    }

    public sealed class FacebookPostInteraction
    {
        public string PostUrl { get; set; } = string.Empty;

        public string UserId { get; set; } = string.Empty;

        public string UserName { get; set; } = string.Empty;

        public string UserProfileUrl { get; set; } = string.Empty;

        public string UserAvatarUrl { get; set; } = string.Empty;

        public InteractionType Type { get; set; }

        public string CommentText { get; set; } = string.Empty;

        public string CommentId { get; set; } = string.Empty;

        public string? PhoneNumber { get; set; }

        public bool IsPublicProfile { get; set; }

        public string SourceAccountId { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;
    }

    /// <summary>
    /// One post seen on a group or page, with the keys the analysis scripts send.
    /// </summary>
    public sealed class FacebookVisiblePost
    {
        public string Text { get; set; } = string.Empty;

        public string Author { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string EngagementText { get; set; } = string.Empty;

        public string? PublishedAt { get; set; }
    }

    public sealed class FacebookGroupAnalysisResult
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string GroupName { get; set; } = string.Empty;

        public string FacebookId { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string GroupType { get; set; } = string.Empty;

        public string Privacy { get; set; } = string.Empty;

        public string MembersText { get; set; } = string.Empty;

        public long? MembersCount { get; set; }

        public string PublishingStatus { get; set; } = string.Empty;

        public bool? PublishingAllowed { get; set; }

        public int VisiblePostsCount { get; set; }

        public List<FacebookVisiblePost> VisiblePosts { get; set; } = new();

        public string PageTitle { get; set; } = string.Empty;

        public DateTime AnalyzedAt { get; set; }

        public string SourceAccountId { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;

        public bool IsPartialAnalysis { get; set; }

        public string AnalysisNote { get; set; } = string.Empty;
    }

    public sealed class FacebookPageAnalysisResult
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string PageName { get; set; } = string.Empty;

        public string FacebookId { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string FollowersText { get; set; } = string.Empty;

        public long? FollowersCount { get; set; }

        public string LikesText { get; set; } = string.Empty;

        public long? LikesCount { get; set; }

        public string ContactText { get; set; } = string.Empty;

        public string PageTitle { get; set; } = string.Empty;

        public int VisiblePostsCount { get; set; }

        public List<FacebookVisiblePost> VisiblePosts { get; set; } = new();

        public DateTime AnalyzedAt { get; set; }

        public string SourceAccountId { get; set; } = string.Empty;

        public string SourceAccountName { get; set; } = string.Empty;

        public bool IsPartialAnalysis { get; set; }

        public string AnalysisNote { get; set; } = string.Empty;
    }

    /// <summary>
    /// Limits read by FacebookSafetyService. The defaults allow a modest pace: at most 30
    /// operations an hour, 30 to 90 seconds apart, stopping after 3 errors in a row.
    /// </summary>
    public sealed class FacebookSettings
    {
        public int MaximumJobsPerHour { get; set; } = 30;

        public bool StopOnRepeatedErrors { get; set; } = true;

        public int MaximumConsecutiveErrors { get; set; } = 3;

        public bool EnableRandomDelay { get; set; } = true;

        public int MinimumDelaySeconds { get; set; } = 30;

        public int MaximumDelaySeconds { get; set; } = 90;
    }
}
