/*
 * Categories for publishing targets, job progress, group properties and the source of a person's
 * record.
 */
namespace FenbeRo.Platforms.Facebook.Models
{
    public enum FacebookTargetType
    {
        Group = 1,
        Page = 2
    }

    public enum FacebookPublishJobStatus
    {
        Pending = 0,
        Running = 1,
        Completed = 2,
        Failed = 3,
        Cancelled = 4
    }

    public enum FacebookGroupPrivacy
    {
        /// <summary>
        /// Each group-property enum uses 0 for Unknown, so an unset field defaults to Unknown
        /// rather than to a real value.
        /// </summary>
        Unknown = 0,
        Open = 1,
        Closed = 2
    }

    public enum FacebookGroupPostingPermission
    {
        Unknown = 0,
        Open = 1,
        Closed = 2
    }

    public enum FacebookGroupApprovalRequirement
    {
        Unknown = 0,
        NotRequired = 1,
        AdminApprovalRequired = 2
    }

    public enum FacebookGroupJoinRequirement
    {
        Unknown = 0,
        NoJoinRequired = 1,
        JoinRequired = 2
    }

    public enum PersonSourceType
    {
        /// <summary>
        /// Source types start at 1, leaving 0 unnamed.
        /// </summary>
        GroupMember = 1,
        PageFan = 2,
        Friend = 3,
        Customer = 4
    }
}
