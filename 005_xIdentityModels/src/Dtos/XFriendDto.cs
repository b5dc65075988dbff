/*
 * Carries one friend entry: the other user's id, names and avatar, plus the relationship's type
 * and state as enums from the constants namespace.
 */
using xIdentityModels.Constants;
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XFriendDto : XBaseDto
    {
        public string Avatar { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public string Lastname { get; set; }
        public string Firstname { get; set; }
        public XFriendshipType Type { get; set; }
        public XFriendshipState State { get; set; }
    }
}
