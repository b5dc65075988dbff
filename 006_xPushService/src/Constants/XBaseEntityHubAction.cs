/*
 * Names the entity change actions pushed to hub clients; each StringValue is the member name, so
 * Add maps to "Add", the string SendPush matches and clients listen for.
 */
using xCommons.Extensions;
using xExceptions.Attributes;

namespace xPushService.Constants
{
	public enum XBaseEntityHubAction
	{
		[StringValue(nameof(Add))]
		Add,
		[StringValue(nameof(AddOrUpdate))]
		AddOrUpdate,
		[StringValue(nameof(AddMany))]
		AddMany,
		[StringValue(nameof(Update))]
		Update,
		[StringValue(nameof(UpdateMany))]
		UpdateMany,
		[StringValue(nameof(Delete))]
		Delete,
		[StringValue(nameof(DeleteMany))]
		DeleteMany
	}
}
