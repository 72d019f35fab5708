/*
 * Extraction modes that choose which groups to collect: by privacy, posting permission, join
 * requirement or admin approval; the default value is OpenGroups.
 */
namespace FenbeRo.Platforms.Facebook.Services
{
    public enum FacebookGroupExtractionMode
    {
        OpenGroups = 0,
        ClosedGroups = 1,
        OpenPostingGroups = 2,
        ClosedPostingGroups = 3,
        JoinRequiredGroups = 4,
        AdminApprovalGroups = 5
    }
}
