/*
 * Contract for rewriting a post's text, optionally tailored to a named target, and cancellable
 * through the token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FenbeRo.Platforms.Facebook.AI
{
    public interface IFacebookAiRewriteService
    {
        Task<string> RewriteAsync(
            string originalText,
            string targetName = null,
            CancellationToken cancellationToken = default);
    }
}
