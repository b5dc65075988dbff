/*
 * WebRTC signalling method names; each string value equals the member name, for example "Offer".
 */
using xCommons.Extensions;
using xExceptions.Attributes;

namespace xPushService.Constants
{
	public enum XWebRTCAction
	{
		[StringValue(nameof(Offer))]
		Offer,
		[StringValue(nameof(Answer))]
		Answer,
		[StringValue(nameof(Candidate))]
		Candidate
	}
}
