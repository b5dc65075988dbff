/*
 * Friendship states, where None is the zero default.
 */
namespace xIdentityModels.Constants
{
    public enum XFriendshipState
    {
        None,
        Pending,
        Accepted,
        Rejected,
        Blocked
    }
}
