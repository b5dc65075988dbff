/*
 * Declares a two-way follower or following enum and a set of string constants for action names.
 */
namespace xIdentityModels.Dtos
{
    public enum XFriendshipType
    {
        Follower,
        Following
    }
    public struct XOpenActions
    {
        public const string HandShake = "HandShake";
        public const string GetUserInfo = "GetUserInfo";
        public const string GetUserInfos = "GetUserInfos";
    }
}
