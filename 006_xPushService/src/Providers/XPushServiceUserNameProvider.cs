/*
 * Makes SignalR key each connection's user id by the authenticated identity's name.
 */
using Microsoft.AspNetCore.SignalR;

namespace xPushService.Providers
{
    /// <summary>
    /// Use UserName as SignalR UserId.
    /// </summary>
    public class XPushServiceUserNameProvider : IUserIdProvider
    {
        public string GetUserId(HubConnectionContext connection)
        {
            // This is null when the connection has no user or identity, or when the identity has
            // no name.
            var userName = connection.User?.Identity?.Name;

            return userName;
        }
    }
}
