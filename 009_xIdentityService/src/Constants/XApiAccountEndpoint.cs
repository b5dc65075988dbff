/*
 * Lists the account API endpoints, each tied through StringValue to a relative route template.
 * Placeholders in braces, such as {userSelectByParam}, {destUser}, {ids}, {id}, {userName},
 * {mobileNumber} and {email}, are the same strings XParam holds, so a route is completed by
 * replacing the XParam string with a value. The members group into login and token calls, profile
 * and avatar calls, registration and confirmation calls, friendship calls under Account/Friendship
 * and ban calls.
 */
using xExceptions.Attributes;

namespace xIdentityService.Constants
{
    public enum XApiAccountEndpoint
    {
        [StringValue("Account/DiscoveryDocument")]
        DiscoveryDocument,
        [StringValue("Account/RequestScopeAccessToken")]
        RequestScopeAccessToken,
        [StringValue("Account/Authenticate")]
        Authenticate,
        [StringValue("Account/Login")]
        Login,
        [StringValue("Account/RefreshTokens")]
        RefreshTokens,
        [StringValue("Account/ChangePassword")]
        ChangePassword,
        [StringValue("Account/ResetPassword")]
        ResetPassword,
        /// <summary>
        /// {ids} matches XParam.XIds and occupies a single path segment, so every identifier passed
        /// must fit into that one segment.
        /// </summary>
        [StringValue("Account/Profile/{ids}/GetNames")]
        GetNames,
        [StringValue("Account/Profile/GetNameIds")]
        GetNameIds,
        /// <summary>
        /// GetProfile and FullUpdateProfile share this exact template, so the route string alone
        /// does not tell them apart; only the enum member chosen does.
        /// </summary>
        [StringValue("Account/Profile/{userSelectByParam}")]
        GetProfile,
        [StringValue("Account/Profile/Query")]
        QueryProfiles,
        /// <summary>
        /// Unlike QueryProfiles, the avatar query is scoped to one user given by
        /// {userSelectByParam}.
        /// </summary>
        [StringValue("Account/Profile/Avatars/Query/{userSelectByParam}")]
        QueryAvatars,
        [StringValue("Account/Profile/Update/{userSelectByParam}")]
        UpdateProfile,
        [StringValue("Account/Profile/{userSelectByParam}")]
        FullUpdateProfile,
        [StringValue("Account/Profile/Avatar")]
        AddAvatar,
        [StringValue("Account/Profile/Avatars")]
        AddAvatars,
        [StringValue("Account/Profile/Avatars/{ids}")]
        RemoveAvatars,
        /// <summary>
        /// {id} names a single avatar, whereas RemoveAvatars takes the plural {ids}.
        /// </summary>
        [StringValue("Account/Profile/Avatars/{id}/Set")]
        SetAvatar,
        [StringValue("Account/OpenToSearch/Query")]
        QueryOpenToSearchProfiles,
        /// <summary>
        /// The three CanRegister routes put the candidate user name, mobile number or email
        /// straight into the path, so a substituted value has to be URL-escaped; an unescaped
        /// slash, for example, would split it into extra segments.
        /// </summary>
        [StringValue("Account/CanRegisterUserName/{userName}")]
        CanRegisterUserName,
        [StringValue("Account/CanRegisterMobileNumber/{mobileNumber}")]
        CanRegisterMobileNumber,
        [StringValue("Account/CanRegisterEmail/{email}")]
        CanRegisterEmail,
        /// <summary>
        /// The confirmation, request and registration routes from here down to FinishRegistration
        /// carry no placeholders.
        /// </summary>
        [StringValue("Account/IsConfirmedEmail")]
        IsConfirmedEmail,
        [StringValue("Account/IsConfirmedMobile")]
        IsConfirmedMobile,
        [StringValue("Account/ConfirmRegistration")]
        ConfirmRegistration,
        [StringValue("Account/ConfirmMobileNumber")]
        ConfirmMobileNumber,
        [StringValue("Account/ConfirmEmailAddress")]
        ConfirmEmailAddress,
        [StringValue("Account/RequestConfirmMobile")]
        RequestConfirmMobile,
        [StringValue("Account/RequestConfirmEmail")]
        RequestConfirmEmail,
        [StringValue("Account/RequestResetPassword")]
        RequestResetPassword,
        [StringValue("Account/RequestConfirmRegistration")]
        RequestConfirmRegistration,
        [StringValue("Account/InviteUser")]
        InviteUser,
        [StringValue("Account/RequestRegistration")]
        RequestRegistration,
        [StringValue("Account/AddAccountInfo")]
        AddAccountInfo,
        [StringValue("Account/AttachProfileImage")]
        AttachProfileImage,
        [StringValue("Account/FinishRegistration")]
        FinishRegistration,
        /// <summary>
        /// Each friendship route with {destUser} targets one other user named in the path.
        /// </summary>
        [StringValue("Account/Friendship/{destUser}/Follow")]
        Follow,
        [StringValue("Account/Friendship/{destUser}/Cancel")]
        Cancel,
        [StringValue("Account/Friendship/{destUser}/UnFollowFollower")]
        UnFollowFollower,
        [StringValue("Account/Friendship/{destUser}/UnFollowFollowing")]
        UnFollowFollowing,
        [StringValue("Account/Friendship/{destUser}/Block")]
        Block,
        [StringValue("Account/Friendship/{destUser}/UnBlock")]
        UnBlock,
        [StringValue("Account/Friendship/{destUser}/AcceptRequest")]
        AcceptRequest,
        [StringValue("Account/Friendship/{destUser}/RejectRequest")]
        RejectRequest,
        [StringValue("Account/Friendship/{destUser}/FriendshipInfo")]
        FriendshipInfo,
        [StringValue("Account/Friendship/{destUser}/IsFollower")]
        IsFollower,
        [StringValue("Account/Friendship/{destUser}/FollowerState")]
        FollowerState,
        [StringValue("Account/Friendship/{destUser}/Follower")]
        Follower,
        /// <summary>
        /// The follower and following list routes name no user in the path, unlike the {destUser}
        /// routes around them.
        /// </summary>
        [StringValue("Account/Friendship/Followers")]
        Followers,
        [StringValue("Account/Friendship/AllFollowers")]
        AllFollowers,
        [StringValue("Account/Friendship/FollowersList")]
        FollowersList,
        [StringValue("Account/Friendship/QueryFollowers")]
        QueryFollowers,
        [StringValue("Account/Friendship/{destUser}/IsFollowing")]
        IsFollowing,
        [StringValue("Account/Friendship/{destUser}/FollowingState")]
        FollowingState,
        [StringValue("Account/Friendship/{destUser}/Following")]
        Following,
        [StringValue("Account/Friendship/Followings")]
        Followings,
        [StringValue("Account/Friendship/AllFollowings")]
        AllFollowings,
        [StringValue("Account/Friendship/FollowingsList")]
        FollowingsList,
        [StringValue("Account/Friendship/QueryFollowings")]
        QueryFollowings,
        /// <summary>
        /// Ban and UnBan carry no placeholder, while IsBanned names the user through
        /// {userSelectByParam}.
        /// </summary>
        [StringValue("Account/Ban")]
        Ban,
        [StringValue("Account/UnBan")]
        UnBan,
        [StringValue("Account/IsBanned/{userSelectByParam}")]
        IsBanned,
        [StringValue("Account/Open")]
        Open,
    }
}
