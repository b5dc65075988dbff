/*
 * Declares the client-side contract to an identity server. It covers discovery, login, token
 * refresh and introspection; profile and avatar changes; registration and confirmation steps;
 * follow, block and ban relationships; and open actions tied to a device. Calls made for a
 * signed-in user take an XTokenResponse, mostly as the first argument. Registration, confirmation
 * and reset calls take only an XActionRequest. Open actions take a device, an inner DTO, or a
 * token and request string.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Threading.Tasks;
using xDataService.Models;
using xHttpService.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Dtos;
using xIdentityModels.Models;
using xIdentityModels.Navigations;
using xIdentityService.Models;
using xModels.Dtos;

namespace xIdentityService.Interfaces
{
    public interface IXIdentityProvider
    {
        #region Properties
        string BaseUrl { get; }
        string RevisionSecretKey { get; }

        /// <summary>
        /// Exposes the string encryption contract declared in IXSecurityProvider.
        /// </summary>
        IXSecurityProvider SecurityProvider { get; }

        #endregion Properties

        #region Global

        /// <summary>
        /// Same signature as in IXBaseIdentityHttpProvider. It returns a string of the kind the
        /// user methods below accept as userSelectByParam. forceNotNull is on by default, and
        /// excludes lists XUserSelectBy options to leave out.
        /// </summary>
        string GetUserSelectByParam(XActionRequest model, bool forceNotNull = true,
            ICollection<XUserSelectBy> excludes = null);

        /// <summary>
        /// Unlike the base HTTP provider's RunRestRequest, token refreshing is off by default and
        /// no CancellationToken is accepted.
        /// </summary>
        Task<T> RunRestRequest<T>(RestClient client, RestRequest request, XHttpMethod method, bool supportRefreshingTokens = false);

        #endregion Global

        #region Auth

        /// <summary>
        /// Discovery and introspection return IdentityModel's own response types rather than
        /// project wrappers.
        /// </summary>
        Task<DiscoveryDocumentResponse> RequestDiscoveryDocument();
        Task<XTokenResponse> RequestScopeAccessToken(string scope);

        Task<TokenIntrospectionResponse> Introspection(XTokenResponse model);
        /// <summary>
        /// Login and Authenticate take the same XLoginRequest but return different types: Login
        /// returns an XLoginResponse, and Authenticate returns a bare XTokenResponse.
        /// </summary>
        Task<XLoginResponse> Login(XLoginRequest model);
        Task Logout(XTokenResponse model);

        Task<XTokenResponse> Authenticate(XLoginRequest model);
        Task<XTokenResponse> RefreshTokens(XTokenResponse model);

        #endregion Auth

        #region Users

        Task ChangePassword(XTokenResponse tokens, XActionRequest model);

        /// <summary>
        /// userIds here, and avatarIds and ids further down, are each passed as one string rather
        /// than a collection.
        /// </summary>
        Task<IEnumerable<string>> GetUserNames(XTokenResponse tokens, string userIds);

        Task<IEnumerable<XUserNameIdResponse>> GetUserNameIds(XTokenResponse tokens, XUserNameIdRequest model);

        Task<XUserProfileDto> GetUserProfile(XTokenResponse tokens, string userSelectByParam);

        Task<XQueryResult<XUserProfileDto>> QueryUsers(XTokenResponse tokens, XQuery query);
        /// <summary>
        /// Adds a role name to the query, plus a forceRole flag that defaults to false.
        /// </summary>
        Task<XQueryResult<XUserProfileDto>> QueryInRoleUsers(XTokenResponse tokens, string role, XQuery query, bool forceRole = false);

        Task<XQueryResult<XProfileImage>> QueryAvatars(XTokenResponse tokens,
            string userSelectByParam, XQuery query);

        Task<XUserProfileDto> ProfileUpdateAsync(XTokenResponse tokens, string userSelectByParam, XProfileUpdateRequest model);

        /// <summary>
        /// Shares ProfileUpdateAsync's parameter types, and both return the resulting profile.
        /// </summary>
        Task<XUserProfileDto> FullProfileUpdateAsync(XTokenResponse tokens, string userSelectByParam, XProfileUpdateRequest request);

        /// <summary>
        /// Every avatar change returns the whole XUserProfileDto. SetAvatar picks one avatar by
        /// integer id, while RemoveAvatars takes its ids as one string.
        /// </summary>
        Task<XUserProfileDto> AddAvatar(XTokenResponse tokens, IFormFile file);

        Task<XUserProfileDto> AddAvatars(XTokenResponse tokens, IFormFileCollection files);

        Task<XUserProfileDto> SetAvatar(XTokenResponse tokens, int avatarId);

        Task<XUserProfileDto> RemoveAvatars(XTokenResponse tokens, string avatarIds);

        Task<XQueryResult<XUserProfileDto>> QueryOpenToSearchUsers(XTokenResponse tokens, XQuery query);
        Task<bool> CanRegister(string userSelectByParam);

        Task<XActionResponse> InviteUser(XTokenResponse tokens, XActionRequest model);
        /// <summary>
        /// From here to ResetPassword, no call takes an XTokenResponse except the two IsConfirmed
        /// checks. Each of the others takes an XActionRequest, apart from AttachProfileImage, which
        /// takes an actionToken string with the file.
        /// </summary>
        Task<XActionResponse> RequestRegistration(XActionRequest model);

        Task<XActionResponse> AddAccountInfo(XActionRequest model);

        Task<XActionResponse> AttachProfileImage(string actionToken, IFormFile file);

        Task FinishRegistration(XActionRequest model);

        /// <summary>
        /// IsConfirmedEmail and IsConfirmedMobile need tokens and a userSelectByParam, unlike the
        /// request and confirm calls around them.
        /// </summary>
        Task<bool> IsConfirmedEmail(XTokenResponse tokens, string userSelectByParam);

        Task<bool> IsConfirmedMobile(XTokenResponse tokens, string userSelectByParam);

        Task RequestConfirmRegistration(XActionRequest model);

        Task ConfirmRegistration(XActionRequest model);

        Task<XActionResponse> RequestConfirmMobile(XActionRequest model);

        Task<XActionResponse> ConfirmMobileNumber(XActionRequest model);

        Task<XActionResponse> RequestConfirmEmail(XActionRequest model);

        Task<XActionResponse> ConfirmEmailAddress(XActionRequest model);

        Task<XActionResponse> RequestResetPassword(XActionRequest model);

        Task ResetPassword(XActionRequest model);

        #endregion Users

        #region Relationships

        /// <summary>
        /// Each relationship call names the other user by the destUser string. Follow, Block and
        /// UnBlock return the following record, and AcceptRequest and RejectRequest return the
        /// follower record. Cancel returns a bool, and the two unfollow calls return nothing.
        /// </summary>
        Task<XFriendshipFollowing> Follow(XTokenResponse tokens, string destUser);
        Task<bool> Cancel(XTokenResponse tokens, string destUser);
        Task UnFollowFollower(XTokenResponse tokens, string destUser);
        Task UnFollowFollowing(XTokenResponse tokens, string destUser);
        Task<XFriendshipFollowing> Block(XTokenResponse tokens, string destUser);
        Task<XFriendshipFollowing> UnBlock(XTokenResponse tokens, string destUser);
        Task<XFriendshipFollower> AcceptRequest(XTokenResponse tokens, string destUser);
        Task<XFriendshipFollower> RejectRequest(XTokenResponse tokens, string destUser);

        #region Followers

        Task<XFriendshipInfoDto> GetFriendshipInfo(XTokenResponse tokens, string destUser);

        Task<bool> IsFollower(XTokenResponse tokens, string destUser);

        Task<XFriendshipFollower> GetFollower(XTokenResponse tokens, string destUser);
        Task<XFriendshipState> GetFollowerState(XTokenResponse tokens, string destUser);

        Task<IEnumerable<XFriendshipFollower>> GetFollowers(XTokenResponse tokens);

        Task<IEnumerable<XFriendshipFollower>> GetAllFollowers(XTokenResponse tokens);

        Task<IEnumerable<string>> GetFollowingList(XTokenResponse tokens);

        /// <summary>
        /// QueryFollowers and QueryFollowings put tokens last, after query and destUser, unlike the
        /// other calls in this region.
        /// </summary>
        Task<XQueryResult<XFriendDto>> QueryFollowers(XQuery query, string destUser, XTokenResponse tokens);

        #endregion Followers

        #region Followings

        Task<bool> IsFollowing(XTokenResponse tokens, string destUser);

        Task<XFriendshipFollowing> GetFollowing(XTokenResponse tokens, string destUser);
        Task<XFriendshipState> GetFollowingState(XTokenResponse tokens, string destUser);

        Task<IEnumerable<XFriendshipFollowing>> GetFollowings(XTokenResponse tokens);

        Task<IEnumerable<XFriendshipFollowing>> GetAllFollowings(XTokenResponse tokens);

        Task<IEnumerable<string>> GetFollowersList(XTokenResponse tokens);

        Task<XQueryResult<XFriendDto>> QueryFollowings(XQuery query, string destUser, XTokenResponse tokens);

        #endregion Followings

        /// <summary>
        /// Ban and UnBan take an XUserNameIdRequest and return a list of strings. IsBanned checks a
        /// single user by userSelectByParam.
        /// </summary>
        Task<IEnumerable<string>> Ban(XTokenResponse tokens, XUserNameIdRequest model);

        Task<IEnumerable<string>> UnBan(XTokenResponse tokens, XUserNameIdRequest model);

        Task<bool> IsBanned(XTokenResponse tokens, string userSelectByParam);

        #endregion Relationships

        #region OpenAction

        /// <summary>
        /// Synchronous and argument-free. Its XDeviceDto is what the device-based GetUserInfo and
        /// GetUserInfos overloads accept.
        /// </summary>
        XDeviceDto GetDevice();

        Task<XOpenActionInnerDto> OpenGet(XOpenActionInnerDto model);

        /// <summary>
        /// GetUserInfo and GetUserInfos each have three overloads. The first takes a device with a
        /// user or ids string. The second takes an XOpenActionInnerDto, the type OpenGet takes and
        /// returns. The third takes a raw token and request string.
        /// </summary>
        Task<XOpenActionUserInfoDto> GetUserInfo(XDeviceDto device, string userSelectByParam);

        Task<XOpenActionUserInfoDto> GetUserInfo(XOpenActionInnerDto dto);

        Task<XOpenActionUserInfoDto> GetUserInfo(string token, string request);

        Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(XDeviceDto device, string ids);

        Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(XOpenActionInnerDto dto);

        Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(string token, string request);

        #endregion OpenAction
    }
}
