/*
 * Links two XUser rows with a state: UserId to User and DestId to Dest. XUser.Followings pairs
 * only with User, so Dest has no collection on XUser.
 */
using System.ComponentModel.DataAnnotations.Schema;
using xIdentityModels.Constants;
using xModels.Base;

namespace xIdentityModels.Navigations
{
    public class XFriendshipFollowing : XBaseIntIDEntity
    {
        public XFriendshipState State { get; set; }

        public string UserId { get; set; }
        public string DestId { get; set; }

        [ForeignKey(nameof(UserId))]
        public virtual XUser User { get; set; }

        [ForeignKey(nameof(DestId))]
        public virtual XUser Dest { get; set; }
    }
}
