/*
 * Summarises follow relations with the user named by UserId in both directions, each with its own
 * state, plus follower and following counts held as long.
 */
using xIdentityModels.Constants;
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XFriendshipInfoDto : XBaseDto
    {
        public string UserId { get; set; }
        public bool IsFollower { get; set; }
        public bool IsFollowing { get; set; }
        public XFriendshipState FollowerState { get; set; }
        public XFriendshipState FollowingState { get; set; }
        public long Followers { get; set; }
        public long Followings { get; set; }
    }
}
