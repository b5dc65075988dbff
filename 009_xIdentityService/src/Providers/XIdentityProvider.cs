/*
 * Wraps a remote account and identity HTTP API behind one provider class. Nearly every public
 * method follows the same path. It validates inputs through validationProvider, builds a
 * RestClient with GetRestClient (carrying the caller's tokens when given) and builds a RestRequest
 * with GetRestRequet from an endpoint template. It then sends the request through RunRestRequest,
 * which maps failures to XException kinds and, on a 401, refreshes tokens once and resends. The
 * tokenProvider store is shared state: login-type calls and RefreshTokens write to it, Logout
 * removes from it, and RunRestRequest reads it to find a refreshable pair.
 */
using IdentityModel.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Serialization;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using xCommons.Attributes;
using xCommons.Constants;
using xCommons.Extensions;
using xCommons.Providers;
using xExceptions.Constants;
using xExceptions.Models;
using xHttpService.Constants;
using xHttpService.Extensions;
using xIdentityModels.Constants;
using xIdentityModels.Dtos;
using xIdentityModels.Extensions;
using xIdentityModels.Models;
using xIdentityModels.Navigations;
using xIdentityService.Configuration;
using xIdentityService.Constants;
using xIdentityService.Interfaces;
using xIdentityService.Models;
using xModels.Dtos;
using JwtAuthenticator = RestSharp.Authenticators.JwtAuthenticator;

namespace xIdentityService.Providers
{

    public class XIdentityProvider : IXIdentityProvider
    {
        /// <summary>
        /// Token store shared by the methods of this class. Authenticate, Login,
        /// RequestScopeAccessToken and RefreshTokens add pairs to it. Logout and RefreshTokens
        /// remove pairs. The 401 handling in both Run methods looks a pair up by its raw access
        /// token.
        /// </summary>
        private readonly IXTokenProvider tokenProvider;
        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment environment;
        private Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings;
        /// <summary>
        /// Every public method checks its inputs here before any network call; a failed check
        /// throws, so no request is built or sent.
        /// </summary>
        private readonly XValidationProvider validationProvider;
        /// <summary>
        /// Supplies the authority URL, the introspection client id and secret, the X-Powered header
        /// value and the client timeout in seconds; the constructor also copies Authority into
        /// BaseUrl.
        /// </summary>
        private readonly XIdentityServiceConfiguration identityConfiguration;

        #region MemberActions

        /// <summary>
        /// Sends model as the JSON body by POST with the caller's bearer token. Validation needs
        /// tokens, model and a non-empty access token, and model.Ids must pass AddNotZeroChilds.
        /// The server's list of strings is returned as deserialized.
        /// </summary>
        public async Task<IEnumerable<string>> Ban(XTokenResponse tokens, XUserNameIdRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model)
                .AddNotEmpty(tokens.AccessToken)
                .AddNotZeroChilds(model.Ids)
                .ValidateGroupAsync().ConfigureAwait(false);

            // The access token was already checked non-empty above, so GetRestClient always
            // attaches the JWT authenticator for this call.
            RestClient client = GetRestClient(tokens);
            // The Ban template takes no path parameters, so only the endpoint is passed and the
            // model goes in the body instead.
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Ban);
            request.AddJsonBody(model);

            IEnumerable<string> response = await RunRestRequest<IEnumerable<string>>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Mirror of Ban against the UnBan endpoint: same checks, same JSON body, same POST; only
        /// the endpoint template differs.
        /// </summary>
        public async Task<IEnumerable<string>> UnBan(XTokenResponse tokens, XUserNameIdRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model)
                .AddNotEmpty(tokens.AccessToken)
                .AddNotZeroChilds(model.Ids)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.UnBan);
            request.AddJsonBody(model);

            IEnumerable<string> response = await RunRestRequest<IEnumerable<string>>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Read-only check by GET. userSelectByParam is not sent as a query string; GetRestRequet
        /// substitutes it, URL-encoded, into the endpoint template wherever the XUserSelectByParam
        /// key text appears.
        /// </summary>
        public async Task<bool> IsBanned(XTokenResponse tokens, string userSelectByParam)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(userSelectByParam, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.IsBanned, @params: new Dictionary<string, string>
            {
                { XParam.XUserSelectByParam.GetStringValue(), userSelectByParam }
            });

            // The server's boolean is returned as is; any failure throws through RunRestRequest
            // instead of yielding false.
            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        #endregion


        #region TokenActions

        /// <summary>
        /// Fetches the discovery document from the configured authority. The HttpClient is disposed
        /// in the continuation whether the fetch succeeded or not. Any exception from the fetch,
        /// surfaced through docTask.Result, becomes ActionFailed. An error
        /// reported inside the document is returned, not thrown, so callers must check IsError.
        /// </summary>
        public async Task<DiscoveryDocumentResponse> RequestDiscoveryDocument()
        {
            // Whoever calls GetHttpClient owns the client. Here ownership passes to the
            // continuation below, which disposes it once the fetch task has finished.
            HttpClient httpClient = GetHttpClient();
            try
            {
                // Authority is the same configuration value the constructor stored in BaseUrl, so
                // discovery and the REST calls target one host.
                Task<DiscoveryDocumentResponse> result = httpClient.GetDiscoveryDocumentAsync(identityConfiguration.Authority)
                    .ContinueWith(docTask =>
                    {
                        httpClient.Dispose();
                        return docTask.Result;
                    });

                return await result;
            }
            catch
            {
                throw XException.ActionFailed.ToException();
            }
        }

        /// <summary>
        /// Anonymous request: GetRestClient gets no tokens, and the scope travels as a request
        /// header rather than in the body. A non-null token response is stored before it is
        /// returned, so later 401 handling can find and refresh it. A null result is returned
        /// without touching the store.
        /// </summary>
        public async Task<XTokenResponse> RequestScopeAccessToken(string scope)
        {
            if (scope.IsNullOrEmpty())
            {
                XException.InvalidData.Throw();
            }

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestScopeAccessToken, headers: new Dictionary<string, string>
            {
                { XParam.XScope.GetStringValue(), scope }
            });

            XTokenResponse response = await RunRestRequest<XTokenResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            if (!response.IsNull())
            {
                await tokenProvider.AddOrUpdateToken(response);
            }

            return response;
        }

        /// <summary>
        /// Discovery failure, an error from the introspection endpoint and transport errors all end
        /// in the catch below. The caller sees only ActionFailed, never the
        /// endpoint's error text.
        /// </summary>
        public async Task<TokenIntrospectionResponse> Introspection(XTokenResponse model)
        {
            // Validation runs before the try, so its failures reach the caller as the validator's
            // own exceptions instead of being turned into ActionFailed by the catch below.
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            using HttpClient httpClient = GetHttpClient();

            try
            {
                // The discovery document is fetched anew on every introspection, over its own
                // HttpClient; of it, only IntrospectionEndpoint is used.
                DiscoveryDocumentResponse discoDoc = await RequestDiscoveryDocument();
                if (discoDoc.IsError)
                {
                    XException.ActionFailed.Throw();
                }

                // The configured client id and secret authenticate this service to the
                // introspection endpoint; the access token under test is the only value that
                // changes per call.
                TokenIntrospectionResponse response = await httpClient.IntrospectTokenAsync(new TokenIntrospectionRequest
                {
                    Address = discoDoc.IntrospectionEndpoint,

                    ClientId = identityConfiguration.ClientId,
                    ClientSecret = identityConfiguration.ClientSecret,

                    Token = model.AccessToken
                });

                // IdentityModel reports endpoint errors inside the response object rather than
                // throwing, so this check is what routes them to the catch.
                if (response.IsError)
                {
                    throw new Exception(response.Error);
                }

                return response;
            }
            catch
            {
                throw XException.ActionFailed.ToException();
            }
        }

        /// <summary>
        /// Anonymous POST of the login model. Unlike Login, it does not require model.Device. A
        /// non-null token response is stored under its access token before it is returned, and that
        /// stored pair is what RunRestRequest later finds when refreshing.
        /// </summary>
        public async Task<XTokenResponse> Authenticate(XLoginRequest model)
        {
            validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.UserSelectBy, model.Password)
                .ValidateGroup();

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Authenticate);
            request.AddJsonBody(model);

            XTokenResponse response = await RunRestRequest<XTokenResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            if (!response.IsNull())
            {
                await tokenProvider.AddOrUpdateToken(response);
            }

            return response;
        }

        /// <summary>
        /// Like Authenticate, but it also requires model.Device, and the server answers with a
        /// login response rather than a bare token pair. ToXTokenResponse extracts the pair, so the
        /// store holds the same shape Authenticate stores, while the caller still receives the full
        /// login response.
        /// </summary>
        public async Task<XLoginResponse> Login(XLoginRequest model)
        {
            validationProvider.GroupValidationBuilder()
                .AddNotNull(model, model.Device)
                .AddNotEmpty(model.UserSelectBy, model.Password)
                .ValidateGroup();

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Login);
            request.AddJsonBody(model);

            XLoginResponse response = await RunRestRequest<XLoginResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            if (!response.IsNull())
            {
                XTokenResponse tokens = response.ToXTokenResponse();
                await tokenProvider.AddOrUpdateToken(tokens).ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Purely local: no request reaches the server. The existence check means RemoveToken is
        /// only called for an access token the store reports it holds.
        /// </summary>
        public async Task Logout(XTokenResponse model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            bool isExists = await tokenProvider.IsTokenExists(model.AccessToken).ConfigureAwait(false);
            if (isExists)
            {
                await tokenProvider.RemoveToken(model.AccessToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The tokens go out three ways: as the client's bearer and default headers, as request
        /// headers and as the JSON body. The new pair is stored under its own access token, and the
        /// spent pair leaves the store. A 401 answer here is not refreshed again, or a failed
        /// refresh would refresh itself without end.
        /// </summary>
        public async Task<XTokenResponse> RefreshTokens(XTokenResponse model)
        {
            // Both tokens are required. The access token identifies the old pair to drop from the
            // store, and the refresh token is sent for the server to issue a new pair.
            validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.AccessToken, model.RefreshToken)
                .ValidateGroup();

            RestClient client = GetRestClient(model);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RefreshTokens, headers: model.ToHeaderDictionary());
            request.AddJsonBody(model);

            XTokenResponse response = await RunRestRequest<XTokenResponse>(client, request, XHttpMethod.Post, false)
                .ConfigureAwait(false);
            // A null response leaves the old pair in the store untouched. Removal comes before the
            // add so that, if the server returns the same access token, the fresh pair is the one
            // that remains.
            if (!response.IsNull())
            {
                await tokenProvider.RemoveToken(model.AccessToken).ConfigureAwait(false);
                await tokenProvider.AddOrUpdateToken(response).ConfigureAwait(false);
            }

            return response;
        }

        #endregion

        #region PasswordActions

        /// <summary>
        /// Sends the whole XActionRequest, current and new password included, as the JSON body with
        /// the caller's bearer token. The reply is deserialized to object and dropped, so success
        /// is signalled only by the absence of an exception.
        /// </summary>
        public async Task ChangePassword(XTokenResponse tokens, XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model)
                .AddNotEmpty(model.Lang, model.Password, model.NewPassword, model.ReturnUrl)
                .AddNotNull(model.Device)
                .ValidateGroupAsync().ConfigureAwait(false);

            // With no excludes, any one of user id, user name, e-mail or mobile number satisfies
            // this. With none of them, BadRequest is raised.
            string userSelectByParam = GetUserSelectByParam(model);

            RestClient client = GetRestClient(tokens);
            // Besides the authenticator and default headers set by GetRestClient, the token pair
            // is also copied into request headers through ToHeaderDictionary.
            RestRequest request = GetRestRequet(XApiAccountEndpoint.ChangePassword, headers: tokens.ToHeaderDictionary());
            request.AddJsonBody(model);

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }

        #endregion

        #region FriendshipActions

        /// <summary>
        /// The friendship calls share one shape. Tokens and a non-empty destUser are required, and
        /// destUser is URL-encoded into the endpoint template at the XDestUser key rather than sent
        /// in a body or query string. Follow uses POST and returns the resulting following record.
        /// </summary>
        public async Task<XFriendshipFollowing> Follow(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Follow, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser },
            });

            XFriendshipFollowing response = await RunRestRequest<XFriendshipFollowing>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// POST that returns the server's boolean as is; a failed call throws through
        /// RunRestRequest instead of yielding false.
        /// </summary>
        public async Task<bool> Cancel(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Cancel, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Post).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Both UnFollow methods POST and drop the reply; they differ only in the endpoint template
        /// they use.
        /// </summary>
        public async Task UnFollowFollower(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.UnFollowFollower, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }

        public async Task UnFollowFollowing(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.UnFollowFollowing, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }

        /// <summary>
        /// Block and UnBlock both answer with a following record for destUser, the same type Follow
        /// returns.
        /// </summary>
        public async Task<XFriendshipFollowing> Block(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Block, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipFollowing response = await RunRestRequest<XFriendshipFollowing>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        public async Task<XFriendshipFollowing> UnBlock(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.UnBlock, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser },
            });

            XFriendshipFollowing response = await RunRestRequest<XFriendshipFollowing>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// AcceptRequest and RejectRequest return a follower record, unlike Follow, Block and
        /// UnBlock, which return following records.
        /// </summary>
        public async Task<XFriendshipFollower> AcceptRequest(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AcceptRequest, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser },
            });

            XFriendshipFollower response = await RunRestRequest<XFriendshipFollower>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        public async Task<XFriendshipFollower> RejectRequest(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RejectRequest, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser },
            });

            XFriendshipFollower response = await RunRestRequest<XFriendshipFollower>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// GET of the friendship info between the caller and destUser; a 404 reaches the caller as
        /// NotFound through RunRestRequest.
        /// </summary>
        public async Task<XFriendshipInfoDto> GetFriendshipInfo(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FriendshipInfo, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipInfoDto response = await RunRestRequest<XFriendshipInfoDto>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Boolean read by GET, with the same destUser path substitution as the other friendship
        /// calls.
        /// </summary>
        public async Task<bool> IsFollower(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.IsFollower, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// GET of a single follower record; a 404 without an XError body becomes NotFound.
        /// </summary>
        public async Task<XFriendshipFollower> GetFollower(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Follower, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipFollower response = await RunRestRequest<XFriendshipFollower>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The state is deserialized straight into XFriendshipState; the values it can hold are
        /// decided by that type, not by this method.
        /// </summary>
        public async Task<XFriendshipState> GetFollowerState(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FollowerState, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipState response = await RunRestRequest<XFriendshipState>(client, request, XHttpMethod.Get)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// No user identifier goes on this request, so the server can only tell whose followers to
        /// return from the bearer token.
        /// </summary>
        public async Task<IEnumerable<XFriendshipFollower>> GetFollowers(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Followers);

            IEnumerable<XFriendshipFollower> response =
                await RunRestRequest<IEnumerable<XFriendshipFollower>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Same request shape as GetFollowers, sent to the AllFollowers endpoint template.
        /// </summary>
        public async Task<IEnumerable<XFriendshipFollower>> GetAllFollowers(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AllFollowers);

            IEnumerable<XFriendshipFollower> response =
                await RunRestRequest<IEnumerable<XFriendshipFollower>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Returns plain strings rather than follower records.
        /// </summary>
        public async Task<IEnumerable<string>> GetFollowersList(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FollowersList);

            IEnumerable<string> response = await RunRestRequest<IEnumerable<string>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The query is applied by AttachXQuery and destUser by AttachDestUser. Each returns the
        /// RestRequest that replaces the local variable. Here destUser does not go through template
        /// substitution, unlike in the single-record friendship calls.
        /// </summary>
        public async Task<XQueryResult<XFriendDto>> QueryFollowers(XQuery query, string destUser, XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);
            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryFollowers);
            request = request.AttachXQuery(query);
            request = request.AttachDestUser(destUser);

            XQueryResult<XFriendDto> response = await RunRestRequest<XQueryResult<XFriendDto>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The following-side methods from here on mirror the follower-side ones above: same
        /// validation, same destUser substitution, different endpoint templates.
        /// </summary>
        public async Task<bool> IsFollowing(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.IsFollowing, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        public async Task<XFriendshipFollowing> GetFollowing(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Following, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipFollowing response = await RunRestRequest<XFriendshipFollowing>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        public async Task<XFriendshipState> GetFollowingState(XTokenResponse tokens, string destUser)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FollowingState, @params: new Dictionary<string, string>
            {
                { XParam.XDestUser.GetStringValue(), destUser }
            });

            XFriendshipState response = await RunRestRequest<XFriendshipState>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Same request shape as GetFollowers, sent to the Followings endpoint.
        /// </summary>
        public async Task<IEnumerable<XFriendshipFollowing>> GetFollowings(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Followings);
            IEnumerable<XFriendshipFollowing> response =
                await RunRestRequest<IEnumerable<XFriendshipFollowing>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        public async Task<IEnumerable<XFriendshipFollowing>> GetAllFollowings(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AllFollowings);
            IEnumerable<XFriendshipFollowing> response =
                await RunRestRequest<IEnumerable<XFriendshipFollowing>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        public async Task<IEnumerable<string>> GetFollowingList(XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FollowingsList);
            IEnumerable<string> response = await RunRestRequest<IEnumerable<string>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Same as QueryFollowers, sent to the QueryFollowings endpoint.
        /// </summary>
        public async Task<XQueryResult<XFriendDto>> QueryFollowings(XQuery query, string destUser, XTokenResponse tokens)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(destUser)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryFollowings);
            request = request.AttachXQuery(query);
            request = request.AttachDestUser(destUser);

            XQueryResult<XFriendDto> response = await RunRestRequest<XQueryResult<XFriendDto>>(client, request, XHttpMethod.Get)
                .ConfigureAwait(false);
            return response;
        }

        #endregion

        #region OpenActions

        /// <summary>
        /// Builds a device description from the running process without any network call. The OS
        /// checks run in the order macOS, Linux, Windows, and the first one that is true wins. A
        /// platform matching none keeps the initial name. DeviceType is the same constant whatever
        /// OS is detected.
        /// </summary>
        public XDeviceDto GetDevice()
        {
            string osName = "XFenraRaOS";

            bool isOSX = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            if (isOSX)
            {
                osName = "MacOs";
            }
            else if (isLinux)
            {
                osName = "Linux";
            }
            else if (isWindows)
            {
                osName = "Windows";
            }

            // The runtime's framework description is used as the user agent, with a fallback name
            // only when it is empty.
            string userAgent = RuntimeInformation.FrameworkDescription;
            if (userAgent.IsNullOrEmpty())
            {
                userAgent = "XFenraRaOSAgent";
            }

            string osVer = RuntimeInformation.OSArchitecture + ", " + RuntimeInformation.OSDescription;
            if (osVer.IsNullOrEmpty())
            {
                osVer = "XFenraRaOSVersion";
            }

            // The browser name carries ToMd5String of RevisionSecretKey from configuration, so two
            // hosts report the same browser name only when their configured keys match.
            string browserName = "XFenraRaBrowser_" + RevisionSecretKey.ToMd5String();

            XDeviceDto result = new XDeviceDto
            {
                Os = osName,
                Browser = browserName,
                UserAgent = userAgent,
                OsVersion = osVer,
                DeviceType = XDeviceType.XFenraRaOS
            };
            return result;
        }


        /// <summary>
        /// Unwraps the DTO into its token and payload and delegates to the string overload. The
        /// null check on model happens here, because the string overload never sees the DTO.
        /// </summary>
        public async Task<XOpenActionInnerDto> OpenGet(XOpenActionInnerDto model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.Token)
                .AddNotEmpty(model.Payload)
                .ValidateGroupAsync().ConfigureAwait(false);

            XOpenActionInnerDto result = await OpenGet(model.Token, model.Payload);
            return result;
        }

        /// <summary>
        /// Open actions carry no bearer token. The token goes as a header named token, and the
        /// action request (already encrypted when it comes from GetUserInfo or GetUserInfos) goes
        /// as a query string. The reply must carry its own token header and a body whose model
        /// echoes that token as Checksum.
        /// </summary>
        public async Task<XOpenActionInnerDto> OpenGet(string token, string actionRequest)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(token)
                .AddNotEmpty(actionRequest)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.Open, headers: new Dictionary<string, string>
            {
                { "token", token },
            }, queryStrings: new Dictionary<string, string>
            {
                { XParam.XRequest.GetStringValue(), actionRequest }
            });

            // RunRestRequestByResponse is used instead of RunRestRequest because the reply's
            // headers are needed as well as its body.
            XBaseRestResponse<string> response = await RunRestRequestByResponse<string>(client, request, XHttpMethod.Get).ConfigureAwait(false);

            // First matches the header name exactly, case included. When no header is named token,
            // First throws InvalidOperationException, so that case does not go through the
            // ActionFailed check below.
            string responseToken = response.Response.Headers.First(h => h.Name == "token").Value.ToString();
            if (responseToken.IsNullOrEmpty())
            {
                XException.ActionFailed.Throw();
            }

            string responseJson = response.Model;
            if (responseJson.IsNullOrEmpty())
            {
                XException.ActionFailed.Throw();
            }

            // The result keeps the raw JSON as Payload. The parse below serves only the checks;
            // callers parse the payload again themselves.
            XOpenActionInnerDto result = new XOpenActionInnerDto
            {
                Token = responseToken,
                Payload = responseJson
            };

            XOpenActionRequestDto responseModel = responseJson.FromJSON<XOpenActionRequestDto>();
            // Any one of four conditions rejects the reply: no model, an empty payload, a Checksum
            // differing from the header token, or a Timestamp that IsExPired reports as past.
            if (responseModel.IsNull() || responseModel.Payload.IsNullOrEmpty() || responseToken != responseModel.Checksum ||
                responseModel.Timestamp.FromTimestamp().IsExPired())
            {
                XException.ActionFailed.Throw();
            }

            return result;
        }

        /// <summary>
        /// Sending side of an open action: builds a request model for one user, derives its token,
        /// encrypts it and hands both to the string overload, which does the receiving.
        /// </summary>
        public async Task<XOpenActionUserInfoDto> GetUserInfo(XDeviceDto device, string userSelectByParam)
        {
            validationProvider.NotNull(device);
            validationProvider.NotEmpty(userSelectByParam);

            // Timestamp is UtcNow plus five minutes, converted through ToTimestamp and then to a
            // string, so the request carries a fixed lifetime counted from the moment it is built.
            XOpenActionRequestDto opaModel = new XOpenActionRequestDto
            {
                Device = device,
                Payload = userSelectByParam,
                Action = XOpenActions.GetUserInfo,
                Timestamp = DateTime.UtcNow.AddMinutes(5).ToTimestamp().ToString()
            };

            // Validate runs on the model before any token is derived; a failure throws InvalidData
            // and nothing is sent.
            if (!opaModel.Validate())
            {
                XException.InvalidData.Throw();
            }

            // The token is computed while Checksum is still unset and then stored as Checksum. The
            // serialized model therefore carries the token of its own earlier state, and the same
            // token is also sent as the token header.
            string token = opaModel.ToOpenActionToken();
            opaModel.Checksum = token;
            string opaJson = opaModel.ToJSON();

            // The whole JSON, Checksum included, is encrypted by SecurityProvider and becomes the
            // query-string payload.
            string requestString = SecurityProvider.Encrypt(opaJson);

            return await GetUserInfo(token, requestString);
        }

        /// <summary>
        /// Delegates with the DTO's token and payload.
        /// </summary>
        public async Task<XOpenActionUserInfoDto> GetUserInfo(XOpenActionInnerDto dto)
        {
            return await GetUserInfo(dto.Token, dto.Payload);
        }

        /// <summary>
        /// Receiving side: OpenGet has already compared the reply token with Checksum and checked
        /// expiry. This method parses the payload again, decrypts its inner Payload with
        /// SecurityProvider and reads one user info from the result. A null decoded result maps to
        /// NotFound, while bad replies map to ActionFailed.
        /// </summary>
        public async Task<XOpenActionUserInfoDto> GetUserInfo(string token, string request)
        {
            validationProvider.NotEmpty(token);
            validationProvider.NotEmpty(request);

            XOpenActionInnerDto response = await OpenGet(token, request);
            if (response.IsNull() || response.Token.IsNullOrEmpty() || response.Payload.IsNullOrEmpty())
            {
                XException.ActionFailed.Throw();
            }

            XOpenActionRequestDto requestModel = response.Payload.FromJSON<XOpenActionRequestDto>();
            if (requestModel.IsNull())
            {
                XException.ActionFailed.Throw();
            }

            string resultJson = SecurityProvider.Decrypt(requestModel.Payload);

            XOpenActionUserInfoDto result = resultJson.FromJSON<XOpenActionUserInfoDto>();
            if (result.IsNull())
            {
                XException.NotFound.Throw();
            }

            return result;
        }

        /// <summary>
        /// Same build, token and encrypt sequence as GetUserInfo, but with the ids string as
        /// payload and the GetUserInfos action.
        /// </summary>
        public async Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(XDeviceDto device, string ids)
        {
            validationProvider.NotNull(device);
            validationProvider.NotEmpty(ids);


            XOpenActionRequestDto opaModel = new XOpenActionRequestDto
            {
                Payload = ids,
                Device = device,
                Action = XOpenActions.GetUserInfos,
                Timestamp = DateTime.UtcNow.AddMinutes(5).ToTimestamp().ToString()
            };

            if (!opaModel.Validate())
            {
                XException.InvalidData.Throw();
            }

            string token = opaModel.ToOpenActionToken();
            opaModel.Checksum = token;
            string opaJson = opaModel.ToJSON();

            string requestString = SecurityProvider.Encrypt(opaJson);

            return await GetUserInfos(token, requestString);
        }

        public async Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(XOpenActionInnerDto dto)
        {
            return await GetUserInfos(dto.Token, dto.Payload);
        }

        /// <summary>
        /// Same receive path as the single-user GetUserInfo, except that the decrypted JSON is read
        /// as a list. A null list gives NotFound, while an empty list is returned as is.
        /// </summary>
        public async Task<IEnumerable<XOpenActionUserInfoDto>> GetUserInfos(string token, string request)
        {
            validationProvider.NotEmpty(token);
            validationProvider.NotEmpty(request);

            XOpenActionInnerDto response = await OpenGet(token, request);
            if (response.IsNull() || response.Token.IsNullOrEmpty() || response.Payload.IsNullOrEmpty())
            {
                XException.ActionFailed.Throw();
            }

            XOpenActionRequestDto requestModel = response.Payload.FromJSON<XOpenActionRequestDto>();
            if (requestModel.IsNull())
            {
                XException.ActionFailed.Throw();
            }

            string resultJson = SecurityProvider.Decrypt(requestModel.Payload);

            IEnumerable<XOpenActionUserInfoDto> result = resultJson.FromJSON<IEnumerable<XOpenActionUserInfoDto>>();
            if (result.IsNull())
            {
                XException.NotFound.Throw();
            }

            return result;
        }

        #endregion

        #region UserActions

        /// <summary>
        /// ids travels as one URL-encoded string substituted into the path, and the reply is a list
        /// of names.
        /// </summary>
        public async Task<IEnumerable<string>> GetUserNames(XTokenResponse tokens, string ids)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(ids, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.GetNames, @params: new Dictionary<string, string>
            {
                { XParam.XIds.GetStringValue(), ids }
            });

            IEnumerable<string> response = await RunRestRequest<IEnumerable<string>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Unlike GetUserNames, the ids go in a JSON body by POST, and model.Ids must pass
        /// AddNotZeroChilds before anything is sent.
        /// </summary>
        public async Task<IEnumerable<XUserNameIdResponse>> GetUserNameIds(XTokenResponse tokens, XUserNameIdRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model, tokens)
                .AddNotZeroChilds(model.Ids)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.GetNameIds);
            request.AddJsonBody(model);

            IEnumerable<XUserNameIdResponse> response =
                await RunRestRequest<IEnumerable<XUserNameIdResponse>>(client, request, XHttpMethod.Post).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// GET of one profile, with the user identifier substituted into the endpoint path.
        /// </summary>
        public async Task<XUserProfileDto> GetUserProfile(XTokenResponse tokens, string userSelectByParam)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(userSelectByParam, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.GetProfile, @params: new Dictionary<string, string>
            {
                { XParam.XUserSelectByParam.GetStringValue(), userSelectByParam }
            });

            XUserProfileDto response = await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Query parameters are attached by AttachXQuery; both tokens and query must be non-null.
        /// </summary>
        public async Task<XQueryResult<XUserProfileDto>> QueryUsers(XTokenResponse tokens, XQuery query)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, query)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryProfiles);
            request = request.AttachXQuery(query);

            XQueryResult<XUserProfileDto> response = await RunRestRequest<XQueryResult<XUserProfileDto>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Uses the same endpoint as QueryUsers. The role and the forceRole flag ride as headers,
        /// with forceRole converted through AsHttpParamString, so on the wire the two methods
        /// differ only by these two headers.
        /// </summary>
        public async Task<XQueryResult<XUserProfileDto>> QueryInRoleUsers(XTokenResponse tokens, string role, XQuery query, bool forceRole = false)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, query)
                .AddNotEmpty(tokens.AccessToken, role)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryProfiles, headers: new Dictionary<string, string>
            {
                { XParam.XRole.GetStringValue(), role },
                { XParam.XForceRole.GetStringValue(), forceRole.AsHttpParamString() },
            });
            request = request.AttachXQuery(query);

            XQueryResult<XUserProfileDto> response = await RunRestRequest<XQueryResult<XUserProfileDto>>(client, request, XHttpMethod.Get)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The owner goes into the path and the paging or filtering into the query through
        /// AttachXQuery; both tokens and query must be non-null.
        /// </summary>
        public async Task<XQueryResult<XProfileImage>> QueryAvatars(XTokenResponse tokens, string userSelectByParam, XQuery query)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, query)
                .AddNotEmpty(tokens.AccessToken, userSelectByParam)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryAvatars, @params: new Dictionary<string, string>
            {
                { XParam.XUserSelectByParam.GetStringValue(), userSelectByParam }
            });
            request = request.AttachXQuery(query);

            XQueryResult<XProfileImage> response =
                await RunRestRequest<XQueryResult<XProfileImage>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// POSTs the update model as JSON, with the target user in the path, and returns the
        /// updated profile.
        /// </summary>
        public async Task<XUserProfileDto> ProfileUpdateAsync(XTokenResponse tokens, string userSelectByParam, XProfileUpdateRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model)
                .AddNotEmpty(tokens.AccessToken, userSelectByParam)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.UpdateProfile, @params: new Dictionary<string, string>
            {
                { XParam.XUserSelectByParam.GetStringValue(), userSelectByParam }
            });
            request.AddJsonBody(model);

            XUserProfileDto response =
                await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Post).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Same call shape as ProfileUpdateAsync, sent to the FullUpdateProfile endpoint template.
        /// </summary>
        public async Task<XUserProfileDto> FullProfileUpdateAsync(XTokenResponse tokens, string userSelectByParam,
            XProfileUpdateRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model)
                .AddNotEmpty(tokens.AccessToken, userSelectByParam)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FullUpdateProfile, @params: new Dictionary<string, string>
            {
                { XParam.XUserSelectByParam.GetStringValue(), userSelectByParam }
            });
            request.AddJsonBody(model);

            XUserProfileDto response =
                await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Post).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Multipart upload: AlwaysMultipartFormData is set before the file bytes are attached
        /// under the XFile field name. ToByteArray produces the file's full contents as one array
        /// before sending.
        /// </summary>
        public async Task<XUserProfileDto> AddAvatar(XTokenResponse tokens, IFormFile file)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, file)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AddAvatar);
            request.AlwaysMultipartFormData = true;

            request.AddFileBytes(XParam.XFile.GetStringValue(), file.ToByteArray(), file.FileName, file.ContentType);

            XUserProfileDto response =
                await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Post).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Each file is appended under the same XFiles field name, so the server receives repeated
        /// parts with one name; files must pass AddNotZeroChilds.
        /// </summary>
        public async Task<XUserProfileDto> AddAvatars(XTokenResponse tokens, IFormFileCollection files)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotZeroChilds(files)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AddAvatars);
            request.AlwaysMultipartFormData = true;

            foreach (IFormFile file in files)
            {
                request.AddFileBytes(XParam.XFiles.GetStringValue(), file.ToByteArray(), file.FileName, file.ContentType);
            }

            XUserProfileDto response =
                await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Post).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The id check runs before the token check, so a rejected id fails even when tokens are
        /// missing. The id goes into the path as its decimal string.
        /// </summary>
        public async Task<XUserProfileDto> SetAvatar(XTokenResponse tokens, int id)
        {
            id.ValidateIntId();

            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.SetAvatar, @params: new Dictionary<string, string>
            {
                { XParam.XId.GetStringValue(), id.ToString() }
            });

            XUserProfileDto response = await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The only DELETE in this class; avatarIds is one string substituted into the path.
        /// </summary>
        public async Task<XUserProfileDto> RemoveAvatars(XTokenResponse tokens, string avatarIds)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(avatarIds, tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RemoveAvatars, @params: new Dictionary<string, string>
            {
                { XParam.XIds.GetStringValue(), avatarIds }
            });

            XUserProfileDto response =
                await RunRestRequest<XUserProfileDto>(client, request, XHttpMethod.Delete).ConfigureAwait(false);
            return response;
        }

        #endregion

        #region Create/Register/Confirm

        /// <summary>
        /// The identifier's kind chooses both the endpoint and the parameter name. Only user names,
        /// e-mails and mobile numbers can be checked; any other kind raises BadRequest
        /// before a request is made.
        /// </summary>
        public async Task<bool> CanRegister(string userSelectByParam)
        {
            // Anonymous check: GetRestClient is called without tokens further down.
            validationProvider.NotEmpty(userSelectByParam);

            // These defaults cover the user-name case. The switch below overwrites both for e-mail
            // and mobile, and its default branch throws before they are used.
            XApiAccountEndpoint endpoint = XApiAccountEndpoint.CanRegisterUserName;
            Dictionary<string, string> @params = new Dictionary<string, string>
            {
                { XParam.XUserName.GetStringValue(), userSelectByParam }
            };

            // GetUserSelectByType classifies the text. For example, input classified as Email
            // swaps in the CanRegisterEmail endpoint and a params dictionary keyed by XEmail
            // instead of XUserName.
            XUserSelectBy type = userSelectByParam.GetUserSelectByType(true, false);
            switch (type)
            {
                case XUserSelectBy.Username:
                    endpoint = XApiAccountEndpoint.CanRegisterUserName;
                    break;
                case XUserSelectBy.Email:
                    endpoint = XApiAccountEndpoint.CanRegisterEmail;
                    @params = new Dictionary<string, string>
                    {
                        { XParam.XEmail.GetStringValue(), userSelectByParam }
                    };
                    break;
                case XUserSelectBy.MobileNumber:
                    endpoint = XApiAccountEndpoint.CanRegisterMobileNumber;
                    @params = new Dictionary<string, string>
                    {
                        { XParam.XMobileNumber.GetStringValue(), userSelectByParam }
                    };
                    break;
                default:
                    throw XException.BadRequest.ToException();
            }

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(endpoint, @params: @params);

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Authenticated POST of an invitation; Email must be non-empty and pass AddEmailAddress
        /// before the request is built.
        /// </summary>
        public async Task<XActionResponse> InviteUser(XTokenResponse tokens, XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, model, model.Device)
                .AddNotEmpty(tokens.AccessToken, model.Lang, model.Email, model.ReturnUrl)
                .AddEmailAddress(model.Email)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.InviteUser);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Anonymous first step of registration: it needs Device, DateOfBirth, Lang and both names,
        /// but no credentials.
        /// </summary>
        public async Task<XActionResponse> RequestRegistration(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model, model.Device, model.DateOfBirth)
                .AddNotEmpty(model.Lang, model.FirstName, model.LastName)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestRegistration);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Anonymous POST that requires ActionToken together with the user name and password.
        /// </summary>
        public async Task<XActionResponse> AddAccountInfo(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model, model.Device)
                .AddNotEmpty(model.Lang, model.UserName, model.Password, model.ActionToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AddAccountInfo);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// The action token is sent as a request parameter next to the file part, not as a bearer
        /// token; GetRestClient gets no tokens.
        /// </summary>
        public async Task<XActionResponse> AttachProfileImage(string actionToken, IFormFile file)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(file)
                .AddNotEmpty(actionToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.AttachProfileImage);
            request.AddParameter(XParam.XActionToken.GetStringValue(), actionToken);
            request.AddFileBytes(XParam.XFile.GetStringValue(), file.ToByteArray(), file.FileName, file.ContentType);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// ReturnUrl must be non-empty and pass AddUrl; the server's reply is dropped, so only an
        /// exception signals failure.
        /// </summary>
        public async Task FinishRegistration(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.Password, model.ReturnUrl)
                .AddNotNull(model.Device)
                .AddUrl(model.ReturnUrl)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.FinishRegistration);
            request.AddJsonBody(model);

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }

        /// <summary>
        /// Authenticated GET that returns the server's boolean as is.
        /// </summary>
        public async Task<bool> IsConfirmedEmail(XTokenResponse tokens, string userSelectByParam)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken, userSelectByParam)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.IsConfirmedEmail);

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Authenticated GET that returns the server's boolean as is, against the IsConfirmedMobile
        /// endpoint.
        /// </summary>
        public async Task<bool> IsConfirmedMobile(XTokenResponse tokens, string userSelectByParam)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens)
                .AddNotEmpty(tokens.AccessToken, userSelectByParam)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.IsConfirmedMobile);

            bool response = await RunRestRequest<bool>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }


        /// <summary>
        /// Calls the model's own GetUserSelectByParam extension, not this class's helper of the
        /// same name, and NotEmpty rejects an empty result before the POST.
        /// </summary>
        public async Task RequestConfirmRegistration(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.Password, model.ReturnUrl)
                .AddNotNull(model.Device)
                .AddUrl(model.ReturnUrl)
                .ValidateGroupAsync().ConfigureAwait(false);

            string userSelectByParam = model.GetUserSelectByParam();
            validationProvider.NotEmpty(userSelectByParam);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestConfirmRegistration);
            request.AddJsonBody(model);

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }

        /// <summary>
        /// Confirms with ActionToken, Lang and ReturnUrl; the reply is dropped.
        /// </summary>
        public async Task ConfirmRegistration(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.ActionToken, model.ReturnUrl)
                .AddNotNull(model.Device)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.ConfirmRegistration);
            request.AddJsonBody(model);

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }


        /// <summary>
        /// MobileNumber must pass AddMobileNumber, yet the number itself is excluded when choosing
        /// the identifier below.
        /// </summary>
        public async Task<XActionResponse> RequestConfirmMobile(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.Password, model.MobileNumber)
                .AddNotNull(model.Device)
                .AddMobileNumber(model.MobileNumber)
                .ValidateGroupAsync().ConfigureAwait(false);

            // With e-mail and mobile excluded, the model must carry a user id or user name, or
            // BadRequest is raised before anything is sent.
            string userSelectByParam = GetUserSelectByParam(model, excludes: new List<XUserSelectBy>
            {
                XUserSelectBy.Email,
                XUserSelectBy.MobileNumber,
            });

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestConfirmMobile);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Second mobile step: ActionToken plus MobileVerificationCode, with no password.
        /// </summary>
        public async Task<XActionResponse> ConfirmMobileNumber(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.ActionToken, model.MobileVerificationCode)
                .AddNotNull(model.Device)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.ConfirmMobileNumber);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Follows the same identifier rule as RequestConfirmMobile: even with Email present and
        /// valid, the model must also hold a user id or user name, because e-mail and mobile are
        /// excluded below.
        /// </summary>
        public async Task<XActionResponse> RequestConfirmEmail(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.Email, model.Password)
                .AddNotNull(model.Device)
                .AddEmailAddress(model.Email)
                .ValidateGroupAsync().ConfigureAwait(false);

            string userSelectByParam = GetUserSelectByParam(model, excludes: new List<XUserSelectBy>
            {
                XUserSelectBy.Email,
                XUserSelectBy.MobileNumber,
            });

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestConfirmEmail);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Second e-mail step: ActionToken plus EmailVerificationCode, with no password.
        /// </summary>
        public async Task<XActionResponse> ConfirmEmailAddress(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.ActionToken, model.EmailVerificationCode)
                .AddNotNull(model.Device)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.ConfirmEmailAddress);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        #endregion

        #region ResetPassword

        /// <summary>
        /// Anonymous request; ReturnUrl must pass AddUrl.
        /// </summary>
        public async Task<XActionResponse> RequestResetPassword(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotEmpty(model.Lang, model.ReturnUrl)
                .AddNotNull(model.Device)
                .AddUrl(model.ReturnUrl)
                .ValidateGroupAsync().ConfigureAwait(false);

            // The model must identify the user by id or user name. An e-mail or mobile number
            // alone raises BadRequest here.
            string userSelectByParam = GetUserSelectByParam(model, excludes: new List<XUserSelectBy>
            {
                XUserSelectBy.Email,
                XUserSelectBy.MobileNumber,
            });

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.RequestResetPassword);
            request.AddJsonBody(model);

            XActionResponse response = await RunRestRequest<XActionResponse>(client, request, XHttpMethod.Post)
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Completes a reset with ActionToken and NewPassword. Unlike the request step, it does not
        /// run AddUrl on ReturnUrl, and the reply is dropped.
        /// </summary>
        public async Task ResetPassword(XActionRequest model)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(model)
                .AddNotEmpty(model.Lang, model.ActionToken, model.NewPassword, model.ReturnUrl)
                .AddNotNull(model.Device)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient();
            RestRequest request = GetRestRequet(XApiAccountEndpoint.ResetPassword);
            request.AddJsonBody(model);

            object response = await RunRestRequest<object>(client, request, XHttpMethod.Post).ConfigureAwait(false);
        }
        #endregion

        #region SearchUsers

        /// <summary>
        /// Same shape as QueryUsers, sent to the QueryOpenToSearchProfiles endpoint.
        /// </summary>
        public async Task<XQueryResult<XUserProfileDto>> QueryOpenToSearchUsers(XTokenResponse tokens, XQuery query)
        {
            await validationProvider.GroupValidationBuilder()
                .AddNotNull(tokens, query)
                .AddNotEmpty(tokens.AccessToken)
                .ValidateGroupAsync().ConfigureAwait(false);

            RestClient client = GetRestClient(tokens);
            RestRequest request = GetRestRequet(XApiAccountEndpoint.QueryOpenToSearchProfiles);
            request = request.AttachXQuery(query);

            XQueryResult<XUserProfileDto> response = await RunRestRequest<XQueryResult<XUserProfileDto>>(client, request, XHttpMethod.Get).ConfigureAwait(false);
            return response;
        }
        #endregion


        /// <summary>
        /// Used by both certificate callbacks and by the error logging in the two Run methods.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger<XIdentityProvider> Logger { get; }
        /// <summary>
        /// Encrypts open-action requests and decrypts the payloads of their replies.
        /// </summary>
        public IXSecurityProvider SecurityProvider { get; }

        /// <summary>
        /// Holds identityConfiguration.Authority; every RestClient built here is rooted at this
        /// URL.
        /// </summary>
        public string BaseUrl { get; }
        /// <summary>
        /// Used only by GetDevice, where it feeds the browser name.
        /// </summary>
        public string RevisionSecretKey { get; }
        public bool ReadResponseAsString { get; set; }

        /// <summary>
        /// Only stores dependencies and builds serializer settings; no network or store access
        /// happens here.
        /// </summary>
        public XIdentityProvider(IXTokenProvider tokenProvider, 
            Microsoft.AspNetCore.Hosting.IHostingEnvironment environment, 
            ILogger<XIdentityProvider> logger, 
            IXSecurityProvider securityProvider,
            XIdentityServiceConfiguration identityConfiguration, 
            XValidationProvider validationProvider)
        {
            BaseUrl = identityConfiguration.Authority;
            RevisionSecretKey = identityConfiguration.XRevisionSecretKey;


            this.environment = environment;
            Logger = logger;
            SecurityProvider = securityProvider;
            this.identityConfiguration = identityConfiguration;
            this.validationProvider = validationProvider;
            // Camel-case property naming for Newtonsoft serialization.
            jsonSerializerSettings = new Newtonsoft.Json.JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            this.tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Returns a new HttpClient on every call, which the caller must dispose. The certificate
        /// callback logs every check and then accepts the server certificate only when the platform
        /// reported no policy errors.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                {
                    Logger.LogInformation($"XSSL Handler: {Environment.NewLine}, sender: {sender}, {Environment.NewLine} cert: {cert}, {Environment.NewLine} chain: {chain}, {Environment.NewLine} sslPolicyErrors: {sslPolicyErrors}");
                    return sslPolicyErrors == SslPolicyErrors.None;
                },
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            HttpClient client = new HttpClient(handler);

            return client;
        }

        /// <summary>
        /// Builds a new client per call. With null tokens the client is anonymous. Otherwise each
        /// part is attached only when present: the access token as a JWT bearer authenticator, and
        /// the refresh token and a positive ExpiresAt as default headers sent with every request
        /// from this client.
        /// </summary>
        public RestClient GetRestClient(XTokenResponse tokens = null)
        {
            RestClient client = new RestClient(BaseUrl);

            if (!tokens.IsNull() && !tokens.AccessToken.IsNullOrEmpty())
            {
                client.Authenticator = new JwtAuthenticator(tokens.AccessToken);
            }

            if (!tokens.IsNull() && !tokens.RefreshToken.IsNullOrEmpty())
            {
                client.AddDefaultHeader("refresh_token", tokens.RefreshToken);
            }

            if (!tokens.IsNull() && tokens.ExpiresAt > 0)
            {
                client.AddDefaultHeader("expires_at", tokens.ExpiresAt.AsHttpParamString());
            }

            // RestSharp reads milliseconds; the setting is seconds.
            client.Timeout = identityConfiguration.DefaultClientTimeout * 1000;
            // Same certificate rule and logging as GetHttpClient, applied to RestSharp's
            // connections.
            client.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                Logger.LogInformation($"XSSL Handler: {Environment.NewLine}, sender: {sender}, {Environment.NewLine} cert: {cert}, {Environment.NewLine} chain: {chain}, {Environment.NewLine} sslPolicyErrors: {sslPolicyErrors}");
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            return client;
        }

        public RestRequest GetRestRequet(XApiAccountEndpoint endpoint, bool addXPoweredValue = true, IDictionary<string, string> @params = null,
            IDictionary<string, string> headers = null, IDictionary<string, string> queryStrings = null)
        {
            string endpointUrl = endpoint.GetStringValue();

            if (!@params.IsNull() && @params.Count > 0)
            {
                foreach (KeyValuePair<string, string> kp in @params)
                {
                    // Plain text replacement of every occurrence of the key with the URL-encoded
                    // value. For a template a/{u}/b and params whose key is {u} with value x, the
                    // URL becomes a/x/b. A key absent from the template leaves the URL unchanged.
                    endpointUrl = endpointUrl.Replace(kp.Key, kp.Value.ToUrlEncoded());
                }
            }

            if (!queryStrings.IsNull() && queryStrings.Count > 0)
            {
                // Keys are appended raw and values URL-encoded. With p=1 and q=2, the loop builds
                // ?p=1&q=2& and the trailing ampersand is cut below, leaving ?p=1&q=2.
                endpointUrl += "?";
                foreach (KeyValuePair<string, string> kp in queryStrings)
                {
                    endpointUrl += kp.Key + "=" + kp.Value.ToUrlEncoded() + "&";
                }

                if (endpointUrl.EndsWith("&"))
                {
                    endpointUrl = endpointUrl.Substring(0, endpointUrl.Length - 1);
                }
            }

            RestRequest request = new RestRequest(endpointUrl, DataFormat.Json);

            if (addXPoweredValue)
            {
                request.AddHeader(RequireXPoweredAttribute.HEADER_NAME, identityConfiguration.XPoweredValue);
            }

            if (!headers.IsNull() && headers.Count > 0)
            {
                foreach (KeyValuePair<string, string> kp in headers)
                {
                    request.AddHeader(kp.Key, kp.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// Sends the request with the synchronous RestSharp call chosen by method, wrapped in
        /// Task.Run so the blocking call runs on the thread pool. With supportRefreshingTokens
        /// false, a 401 skips the refresh and goes straight to error mapping.
        /// </summary>
        public async Task<T> RunRestRequest<T>(RestClient client, RestRequest request, XHttpMethod method,
            bool supportRefreshingTokens = true)
        {
            T response = await Task.Run(async () =>
            {
                IRestResponse resp = null;
                switch (method)
                {
                    case XHttpMethod.Get:
                        resp = client.Get(request);
                        break;
                    case XHttpMethod.Put:
                        resp = client.Put(request);
                        break;
                    case XHttpMethod.Post:
                        resp = client.Post(request);
                        break;
                    case XHttpMethod.Delete:
                        resp = client.Delete(request);
                        break;
                }

                // Failures are mapped in a fixed order: timeout message, one token refresh on 401,
                // an XError parsed from the body, then 401 to NotAuthorized, 404 to NotFound, and
                // anything else to ActionFailed. An XError in the body therefore wins over the
                // status-code mapping.
                if (!resp.IsSuccessful)
                {

                    Logger.LogError("Error: " + resp.ErrorMessage);
                    Logger.LogError("Exception: " + resp.ErrorException.ToJSON());

                    // Timeouts are recognised only by the text timed out inside RestSharp's error
                    // message, not by any status code.
                    if (!resp.ErrorMessage.IsNullOrEmpty() && resp.ErrorMessage.Contains("timed out"))
                    {
                        XException.Timeout.Throw();
                    }

                    if (supportRefreshingTokens && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The retry marker header tells a resent request that it was already
                        // refreshed. The first 401 finds no marker, refreshes, adds the marker and
                        // resends the same request object. If that resend also gets 401, the
                        // marker is found and the code falls through to error mapping instead of
                        // refreshing again.
                        bool isRefreshed = request.Parameters.Any(rp =>
                            rp.Name == XParam.XIsRefreshed.GetStringValue() &&
                            rp.Value.ToString().ToNormalString() == true.ToJSON());
                        Logger.LogInformation($"isRefreshed: {isRefreshed}");

                        XTokenResponse tokens = null;
                        // The bearer value is read back from the request's Authorization parameter
                        // and stripped of the Bearer prefix, giving the raw access token that the
                        // store uses as its key.
                        string accessToken = request.Parameters.FirstOrDefault(rp => rp.Name.ToNormalString() == "Authorization".ToNormalString())
                            ?.Value?.ToString();

                        if (!accessToken.IsNullOrEmpty())
                        {
                            accessToken = accessToken.Replace("Bearer ", "");

                            if (!accessToken.IsNullOrEmpty())
                            {
                                tokens = await tokenProvider.RetrieveToken(accessToken).ConfigureAwait(false);
                            }
                        }

                        // All four conditions must hold: not yet refreshed, a token on the
                        // request, a stored pair for it, and IsRefreshable on that pair. A token
                        // never stored through this class cannot be refreshed here, so its 401
                        // ends as an XError or NotAuthorized.
                        if (!isRefreshed && !accessToken.IsNullOrEmpty() && !tokens.IsNull() && tokens.IsRefreshable())
                        {
                            request.AddHeader(XParam.XIsRefreshed.GetStringValue(), true.ToJSON());

                            // RefreshTokens sends its own request with refreshing disabled and
                            // swaps the pair in the store. A new client is then built around the
                            // new pair and the original request is resent through this same
                            // method.
                            XTokenResponse refreshedTokens = await RefreshTokens(tokens).ConfigureAwait(false);
                            client = GetRestClient(refreshedTokens);
                            client.Timeout = identityConfiguration.DefaultClientTimeout * 1000;
                            // ReSharper disable once RedundantArgumentDefaultValue
                            return await RunRestRequest<T>(client, request, method, true).ConfigureAwait(false);
                        }
                    }

                    // ToXError reads the response body. When it yields an error model, that
                    // model's exception is thrown, carrying the server's own error kind instead of
                    // a status-code mapping.
                    XError error = resp.Content.ToXError();
                    if (!error.IsNull())
                    {
                        throw error.ToException();
                    }

                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        XException.NotAuthorized.Throw();
                    }

                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        XException.NotFound.Throw();
                    }

                    XException.ActionFailed.Throw();
                }

                // Successful bodies are deserialized to T; callers that pass object simply drop
                // the value.
                T result = resp.Content.FromJSON<T>();

                return result;
            }).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Performs the same send, failure mapping and single refresh retry as RunRestRequest. The
        /// only difference is the result, which keeps the raw IRestResponse next to the
        /// deserialized model so callers such as OpenGet can read response headers. A change to one
        /// method's error handling needs the same change in the other.
        /// </summary>
        public async Task<XBaseRestResponse<T>> RunRestRequestByResponse<T>(RestClient client, RestRequest request, XHttpMethod method, bool supportRefreshingTokens = true)
        {
            XBaseRestResponse<T> response = await Task.Run(async () =>
            {
                IRestResponse resp = null;
                switch (method)
                {
                    case XHttpMethod.Get:
                        resp = client.Get(request);
                        break;
                    case XHttpMethod.Put:
                        resp = client.Put(request);
                        break;
                    case XHttpMethod.Post:
                        resp = client.Post(request);
                        break;
                    case XHttpMethod.Delete:
                        resp = client.Delete(request);
                        break;
                }

                if (!resp.IsSuccessful)
                {

                    Logger.LogError("Error: " + resp.ErrorMessage);
                    Logger.LogError("Exception: " + resp.ErrorException.ToJSON());

                    if (!resp.ErrorMessage.IsNullOrEmpty() && resp.ErrorMessage.Contains("timed out"))
                    {
                        XException.Timeout.Throw();
                    }

                    if (supportRefreshingTokens && resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        bool isRefreshed = request.Parameters.Any(rp =>
                            rp.Name == XParam.XIsRefreshed.GetStringValue() &&
                            rp.Value.ToString().ToNormalString() == true.ToJSON());
                        Logger.LogInformation($"isRefreshed: {isRefreshed}");

                        XTokenResponse tokens = null;
                        string accessToken = request.Parameters.FirstOrDefault(rp => rp.Name.ToNormalString() == "Authorization".ToNormalString())
                            ?.Value?.ToString();

                        if (!accessToken.IsNullOrEmpty())
                        {
                            accessToken = accessToken.Replace("Bearer ", "");

                            if (!accessToken.IsNullOrEmpty())
                            {
                                tokens = await tokenProvider.RetrieveToken(accessToken).ConfigureAwait(false);
                            }
                        }

                        if (!isRefreshed && !accessToken.IsNullOrEmpty() && !tokens.IsNull() && tokens.IsRefreshable())
                        {
                            request.AddHeader(XParam.XIsRefreshed.GetStringValue(), true.ToJSON());

                            // On retry it recurses into itself rather than into RunRestRequest, so
                            // the caller still receives the wrapped response with headers.
                            XTokenResponse refreshedTokens = await RefreshTokens(tokens).ConfigureAwait(false);
                            client = GetRestClient(refreshedTokens);
                            client.Timeout = identityConfiguration.DefaultClientTimeout * 1000;
                            // ReSharper disable once RedundantArgumentDefaultValue
                            return await RunRestRequestByResponse<T>(client, request, method, true).ConfigureAwait(false);
                        }
                    }

                    XError error = resp.Content.ToXError();
                    if (!error.IsNull())
                    {
                        throw error.ToException();
                    }

                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        XException.NotAuthorized.Throw();
                    }

                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        XException.NotFound.Throw();
                    }

                    XException.ActionFailed.Throw();
                }

                // Response holds the full IRestResponse, headers included, while Model holds the
                // body deserialized to T.
                XBaseRestResponse<T> result = new XBaseRestResponse<T>
                {
                    Response = resp,
                    Model = resp.Content.FromJSON<T>()
                };

                return result;
            }).ConfigureAwait(false);

            return response;
        }

        #region Helpers

        /// <summary>
        /// Picks the first non-empty identifier in the order UserId, UserName, Email, MobileNumber,
        /// skipping kinds listed in excludes. For example, with excludes {Email, MobileNumber} and
        /// a model holding only an e-mail, nothing is left. With forceNotNull that raises
        /// BadRequest; otherwise it returns null.
        /// </summary>
        public string GetUserSelectByParam(XActionRequest model, bool forceNotNull = true, ICollection<XUserSelectBy> excludes = null)
        {
            // A null model fails here, before any field is read.
            validationProvider.NotNull(model);

            string selectedUserKey = model.UserId;
            string selectedUserName = model.UserName;
            string selectedEmail = model.Email;
            string selectedMobileNumber = model.MobileNumber;

            // Excluding a kind only blanks its local copy; the model itself is not changed.
            if (excludes != null)
            {
                if (excludes.Contains(XUserSelectBy.ID))
                {
                    selectedUserKey = null;
                }

                if (excludes.Contains(XUserSelectBy.Email))
                {
                    selectedEmail = null;
                }

                if (excludes.Contains(XUserSelectBy.MobileNumber))
                {
                    selectedMobileNumber = null;
                }

                if (excludes.Contains(XUserSelectBy.Username))
                {
                    selectedUserName = null;
                }
            }

            // Take UserId empty, UserName u1 and Email e1. With no excludes the result is u1. With
            // excludes {Username} it is e1. With excludes {Username, Email} and no mobile number
            // it is null.
            string selectedBy = selectedUserKey.IsNullOrEmpty() ? (selectedUserName.IsNullOrEmpty() ? (selectedEmail.IsNullOrEmpty() ? (selectedMobileNumber.IsNullOrEmpty() ? null : selectedMobileNumber) : selectedEmail) : selectedUserName) : selectedUserKey;

            // With forceNotNull false, an empty result comes back as null for the caller to
            // handle.
            if (forceNotNull && selectedBy.IsNullOrEmpty())
            {
                XException.BadRequest.Throw();
            }

            return selectedBy;
        }

        #endregion
    }
}
