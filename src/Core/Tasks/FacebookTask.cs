/*
 * Lists the states a publisher task can be in and the kinds of work a task can do.
 */
namespace FenbeRo.Core.Tasks
{
    public enum FacebookTaskStatus
    {
        Pending,
        Running,
        Paused,
        Completed,
        Failed,
        Cancelled,
        ResumePending
    }

    public enum FacebookTaskType
    {
        /// <summary>
        /// Numbering starts at 1, so default(FacebookTaskType), which is 0, names no type.
        /// </summary>
        Publish = 1,
        GroupExtraction = 2,
        GroupAnalysis = 3,
        PageAnalysis = 4,
        PeopleExtraction = 5,
        PostAnalysis = 6,
        Automation = 7,
        Schedule = 8
    }
}
