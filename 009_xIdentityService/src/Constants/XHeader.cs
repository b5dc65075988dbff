/*
 * Header name that GetConnectionId reads the connection identifier from.
 */
using xExceptions.Attributes;

namespace xIdentityService.Constants
{
    public enum XHeader
    {
        [StringValue("requestID")]
        ConnectionId
    }
}
