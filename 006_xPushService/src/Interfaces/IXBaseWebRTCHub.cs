/*
 * Declares WebRTC signalling calls added to the IXBaseHub contract.
 */
using System.Threading;
using System.Threading.Tasks;

namespace xPushService.Interfaces;

public interface IXBaseWebRTCHub : IXBaseHub
{
    Task Offer(string offer, string to, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike Offer and Candidate, takes no target id.
    /// </summary>
    Task Answer(string answer, CancellationToken cancellationToken = default);

    Task Candidate(string candidate, string to, CancellationToken cancellationToken = default);
}
