/*
 * Holds the shapes of replies from the remote service: account records, account lists, account and
 * group sync results, and a publisher notice. They carry data only; apart from ToString on the
 * account record, none of them has any behavior.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenbeRo.Core.Remote
{
    /// <summary>
    /// Every timestamp here is kept as the raw string from the reply and is never parsed, so its
    /// format is whatever the service sends.
    /// </summary>
    public sealed class ApiFacebookAccount
    {
        /// <summary>
        /// Accepts the ID as a JSON number or as a numeric string such as "12"; the other int
        /// properties do not have this attribute, so they must arrive as JSON numbers.
        /// </summary>
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int Id { get; set; }

        public string? AccountKey { get; set; }

        public string? Name { get; set; }

        public string? FacebookId { get; set; }

        public string? Username { get; set; }

        public string? ProfileUrl { get; set; }

        public string? AvatarUrl { get; set; }

        public string? ProfileName { get; set; }

        public bool ProfileInitialized { get; set; }

        public bool IsActive { get; set; }

        public bool IsCurrent { get; set; }

        public bool IsVerified { get; set; }

        public bool HasSession { get; set; }

        public bool RequiresLogin { get; set; }

        public bool SessionError { get; set; }

        public string? SessionStatus { get; set; }

        public bool AllowPublishing { get; set; }

        public bool BulkPublishingEnabled { get; set; }

        public int PublishCount { get; set; }

        public int PublishFailureCount { get; set; }

        public string? LastPublishStatus { get; set; }

        public string? LastPublishedAt { get; set; }

        public bool IsCoolingDown { get; set; }

        public string? CooldownUntil { get; set; }

        public string? LastActionAt { get; set; }

        public int ErrorCount { get; set; }

        public string? StatusMessage { get; set; }

        public string? LastUsedAt { get; set; }

        public string? LastLoginAt { get; set; }

        public string? LastLogoutAt { get; set; }

        public string? CreatedAt { get; set; }

        public string? UpdatedAt { get; set; }

        /// <summary>
        /// Shows Name when it is not blank, otherwise a fixed label followed by "#" and the Id,
        /// e.g. an unnamed account with Id 12 shows a label ending in "#12".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(Name))
                return Name;

            return $"Facebook #{Id}";
        }
    }

    public sealed class ApiFacebookAccountsResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public int Count { get; set; }

        public List<ApiFacebookAccount>? Accounts { get; set; }
    }

    public sealed class ApiFacebookAccountSyncResponse
    {
        public bool Success { get; set; }

        public string? Message { get; set; }

        public string? Error { get; set; }

        public ApiFacebookAccount? Account { get; set; }

        public int AccountId { get; set; }

        public string? AccountKey { get; set; }
    }

    public sealed class ApiPublisherAdvertisementResponse
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// Starts as true, so a reply that leaves out this field is treated as enabled, while every
        /// other bool in these types starts as false.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public string? Message { get; set; }

        public string? Text { get; set; }
    }

    public sealed class ApiFacebookGroupSyncResponse
    {
        public bool Success { get; set; }

        public string? Message { get; set; }

        public string? Error { get; set; }

        public string? GroupId { get; set; }
    }
}
