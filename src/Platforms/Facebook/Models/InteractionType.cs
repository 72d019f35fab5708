/*
 * Interaction kinds: like, comment, share, and five further reactions.
 */
namespace FenbeRo.Platforms.Facebook.Models
{
    public enum InteractionType
    {
        Like = 1,
        Comment = 2,
        Share = 3,
        Love = 4,
        Haha = 5,
        Wow = 6,
        Sad = 7,
        Angry = 8
    }
}
