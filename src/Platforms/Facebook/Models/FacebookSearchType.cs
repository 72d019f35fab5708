/*
 * Pages and Groups share values with Page and Group, so either name parses.
 */
namespace FenbeRo.Platforms.Facebook.Models
{
    public enum FacebookSearchType
    {
        Unknown = 0,
        All = 1,
        Page = 2,
        Pages = 2,
        Group = 3,
        Groups = 3
    }
}
