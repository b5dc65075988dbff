/*
 * Relays WebRTC signalling strings between SignalR connections: offers go to one named connection,
 * answers to every client, and candidates to one connection or to every client, with the sender's
 * connection id attached to answers and candidates.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using xCommons.Extensions;
using xPushService.Constants;
using xPushService.Interfaces;

namespace xPushService.Base
{
	/// <summary>
	/// Used for exchanging RTCPeer's metadetas Offer/Answer/Candidate
	/// </summary>
	public abstract class XBaseWebRTCHub 
		: XBaseHub,
		  IXBaseWebRTCHub
	{
		protected XBaseWebRTCHub(ILogger<XBaseHub> logger) : base(logger)
		{
		}

		/// <summary>
		/// to is a SignalR connection id; the receiver gets only the offer string, without the
		/// sender's connection id.
		/// </summary>
		public async Task Offer(string offer, string to, CancellationToken cancellationToken)
			=> await Clients.Client(to).SendAsync(XWebRTCAction.Offer.GetStringValue(), offer, cancellationToken);

		/// <summary>
		/// Clients.All includes the calling connection, so the sender also receives its own answer.
		/// </summary>
		public async Task Answer(string answer, CancellationToken cancellationToken)
			=> await Clients.All.SendAsync(XWebRTCAction.Answer.GetStringValue(), answer, Context.ConnectionId, cancellationToken);

		public async Task Candidate(string candidate, string to, CancellationToken cancellationToken)
		{
			var actionName = XWebRTCAction.Candidate.GetStringValue();
			// A null or empty to sends the candidate to all clients, the caller included.
			if (!string.IsNullOrEmpty(to))
				await Clients.Client(to).SendAsync(actionName, candidate, Context.ConnectionId, cancellationToken);
			else
				await Clients.All.SendAsync(actionName, candidate, Context.ConnectionId, cancellationToken);
		}
	}
}
