/*
 * Data holder pairing a hub connection id with a user's id and name.
 */
using xModels.Base;

namespace xPushService.Models
{
    public class XHubConnectionDto : XBaseDto
    {
        public string ConnectionId { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
    }
}
