/*
 * Connection event names whose string value equals the member name, such as "NewConnection".
 */
using xCommons.Extensions;
using xExceptions.Attributes;

namespace xPushService.Constants
{
	public enum XBaseHubAction
	{
		[StringValue(nameof(NewConnection))]
		NewConnection,
		[StringValue(nameof(ConnectionClosed))]
		ConnectionClosed
	}
}
