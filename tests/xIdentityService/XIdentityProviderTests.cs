/*
 * Runs the identity client, registered as an application would register it, against a live
 * identity server at the configured authority. The tests cover login and the token store, refresh
 * and retry, profiles and avatars, registration and confirmation, friendship, bans, open actions
 * and the mapping of server errors. One service provider is built lazily from in-memory
 * configuration and shared by every test, and each test instance resolves the identity provider
 * and the token store from it. Register creates a fresh user through request, account info, an
 * optional picture and finish, then logs in, so tests that change a user leave the seeded accounts
 * alone.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using xCommons.Exceptions;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityModels.Constants;
using xIdentityModels.Dtos;
using xIdentityModels.Models;
using xIdentityModels.Navigations;
using xIdentityService.Controllers;
using xIdentityService.DI;
using xIdentityService.Extensions;
using xIdentityService.Interfaces;
using xModels.Dtos;
using Xunit;

namespace xTests.xIdentityService
{
    /// <summary>
    /// The identity client as an application registers it, against the stand-in identity server
    /// (stubs/xIdentityServerStub on https://localhost:5443, users in its appsettings.json). Users
    /// that a test changes are registered by the test under a unique name.
    /// </summary>
    public class XIdentityProviderTests
    {
        /// <summary>
        /// PASSWORD is the default both for users created by Register and for every action request
        /// built by Action.
        /// </summary>
        private const string AUTHORITY = "https://localhost:5443", PASSWORD = "Reg#1234", RETURN_URL = "https://app.local/done";
        /// <summary>
        /// Lazy, so the web application is built only once, on first use, and all tests share it
        /// instead of rebuilding the whole host for each test.
        /// </summary>
        private static readonly Lazy<IServiceProvider> SERVICES = new(() =>
        {
            var builder = WebApplication.CreateBuilder();
            // In-memory keys under IdentityServiceConfiguration take the place of an appsettings
            // file; AddXIdentityService is handed this configuration.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["IdentityServiceConfiguration:Authority"] = AUTHORITY, ["IdentityServiceConfiguration:ApiName"] = "xapi",
                ["IdentityServiceConfiguration:ClientId"] = "xclient", ["IdentityServiceConfiguration:ClientSecret"] = "xapi-secret",
                ["IdentityServiceConfiguration:XPoweredValue"] = "xai", ["IdentityServiceConfiguration:XRevisionSecretKey"] = "xai-revision-key",
                ["IdentityServiceConfiguration:DefaultClientTimeout"] = "30",
            });
            builder.Services.AddXCommons();
            builder.Services.AddXIdentityService(builder.Configuration);
            // Only the service provider is kept; the application is never run, so no middleware or
            // endpoints take part in these tests.
            return builder.Build().Services;
        });
        /// <summary>
        /// Resolved for each test instance from the shared root provider; xUnit creates a new class
        /// instance for every test.
        /// </summary>
        private readonly IXIdentityProvider idp = SERVICES.Value.GetRequiredService<IXIdentityProvider>();
        private readonly IXTokenProvider store = SERVICES.Value.GetRequiredService<IXTokenProvider>();

        /// <summary>
        /// A new device object on every access, so one call cannot see changes made to another
        /// call's device.
        /// </summary>
        private static XDevice Device => new XDevice { Os = "Linux", OsVersion = "6", Browser = "xTests", UserAgent = "xunit" };
        /// <summary>
        /// Ten hex characters of a new GUID follow the prefix, which keeps names unique across runs
        /// against the same server.
        /// </summary>
        private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

        /// <summary>
        /// The bytes are only text labelled image/png; the form field defaults to file, while the
        /// AddAvatars call passes files.
        /// </summary>
        private static IFormFile Picture(string name, string field = "file")
        {
            byte[] bytes = Encoding.UTF8.GetBytes("picture " + name);
            // FormFile starts with Headers null and its ContentType setter writes into Headers, so
            // Headers must be assigned before ContentType in this initializer.
            return new FormFile(new MemoryStream(bytes), 0, bytes.Length, field, name) { Headers = new HeaderDictionary(), ContentType = "image/png" };
        }

        /// <summary>
        /// Every login sends the shared Device and the language en.
        /// </summary>
        private Task<XLoginResponse> Login(string user, string password) =>
            idp.Login(new XLoginRequest { UserSelectBy = user, Password = password, Device = Device, Language = "en" });

        /// <summary>
        /// Every action request carries the return URL and the shared device; callers pass password
        /// null where the step must not send one, as for a password reset.
        /// </summary>
        private static XActionRequest Action(string actionToken = null, string userName = null, string password = PASSWORD) =>
            new XActionRequest { Lang = "en", Device = Device, ReturnUrl = RETURN_URL, ActionToken = actionToken, UserName = userName, Password = password };

        /// <summary>Registers a new user (with an optional picture before finishing) and logs in.</summary>
        private async Task<(string Name, string RegistrationToken, XLoginResponse Tokens)> Register(IFormFile picture = null)
        {
            string name = Unique("reg");
            XActionRequest request = Action();
            (request.FirstName, request.LastName, request.DateOfBirth) = ("Reg", name, new DateTime(2000, 1, 2));
            // The registration token returned here threads through every later step, and its
            // expiration must lie in the future.
            XActionResponse registration = await idp.RequestRegistration(request);
            Assert.True(registration.Expiration > DateTime.UtcNow);
            // Account info ties the unique name and the default password to the registration
            // token.
            await idp.AddAccountInfo(Action(registration.Token, name));
            if (picture != null)
            {
                // Attaching a picture answers with the same token, so registration goes on with
                // it.
                Assert.Equal(registration.Token, (await idp.AttachProfileImage(registration.Token, picture)).Token);
            }
            // Finishing needs only the token; the login that follows uses the name and the default
            // password.
            await idp.FinishRegistration(Action(registration.Token));
            return (name, registration.Token, await Login(name, PASSWORD));
        }

        [Fact]
        public async Task TokensAreIssuedStoredRefreshedAndRetriedOnce()
        {
            // The issuer in the discovery document must equal the configured authority.
            Assert.Equal(AUTHORITY, (await idp.RequestDiscoveryDocument()).Issuer);
            XLoginResponse login = await Login("user", "User#1234");
            Assert.Equal("user", login.Profile.UserName);
            // Login puts the token pair into the store under its access token.
            Assert.NotNull(await store.RetrieveToken(login.AccessToken));
            var introspection = await idp.Introspection(login);
            Assert.True(introspection.IsActive);
            // The introspection claims carry the user name under the type name.
            Assert.Equal("user", introspection.Claims.First(c => c.Type == "name").Value);

            // Authenticate accepts an email as UserSelectBy, and both it and
            // RequestScopeAccessToken put their tokens in the store.
            XTokenResponse authenticated = await idp.Authenticate(new XLoginRequest { UserSelectBy = "admin@example.com", Password = "Admin#1234" });
            XTokenResponse scoped = await idp.RequestScopeAccessToken("XAPI.read");
            Assert.True(await store.IsTokenExists(authenticated) && await store.IsTokenExists(scoped));

            // A refresh issues a new access token and the old one stops being active; the store
            // then keeps the new refresh token under the new access token.
            XTokenResponse refreshed = await idp.RefreshTokens(login);
            Assert.NotEqual(login.AccessToken, refreshed.AccessToken);
            Assert.False((await idp.Introspection(login)).IsActive);
            Assert.Equal(refreshed.RefreshToken, (await store.RetrieveToken(refreshed.AccessToken)).RefreshToken);
            // Logout removes the pair from the store.
            await idp.Logout(refreshed);
            Assert.False(await store.IsTokenExists(refreshed.AccessToken));

            // "shortlived" gets tokens of 2 s: once the stored token has expired, a call answered
            // 401 refreshes it through Account/RefreshTokens and is sent again with the new token.
            XLoginResponse shortLived = await Login("shortlived", "ShortLived#1234");
            while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < shortLived.ExpiresAt) await Task.Delay(200);
            Assert.Equal("shortlived", (await idp.GetUserProfile(shortLived, "shortlived")).UserName);
            // The original token is no longer active afterwards, which shows that the successful
            // call above ran on a refreshed token.
            Assert.False((await idp.Introspection(shortLived)).IsActive);
        }

        [Fact]
        public async Task ProfilesAndAvatarsAreReadQueriedAndUpdated()
        {
            // A freshly registered user reads others' data; the seeded admin is needed for the
            // in-role query.
            var (name, _, me) = await Register();
            XLoginResponse admin = await Login("admin", "Admin#1234");
            // User names come back in the order of the comma-separated list.
            Assert.Equal(new[] { "admin", "user" }, await idp.GetUserNames(me, "admin,user"));
            Assert.Equal("admin", (await idp.GetUserNameIds(me, new XUserNameIdRequest { Ids = new[] { admin.Profile.UserId } })).Single().UserName);
            Assert.Equal("user@example.com", (await idp.GetUserProfile(me, "user")).Email);
            Assert.Equal(name, (await idp.QueryUsers(me, new XQuery { Filter = name })).Items.Single().UserName);
            // The last argument is passed as true; every result must hold the admin role, and
            // jwtadmin must be among them.
            XQueryResult<XUserProfileDto> admins = await idp.QueryInRoleUsers(admin, "admin", new XQuery(), true);
            Assert.All(admins.Items, p => Assert.Contains("admin", p.Roles));
            Assert.Contains(admins.Items, p => p.UserName == "jwtadmin");

            // ProfileUpdateAsync changes only the given field, so the FirstName set at
            // registration survives, as the next read shows.
            Assert.Equal("bio", (await idp.ProfileUpdateAsync(me, name, new XProfileUpdateRequest { Bio = "bio" })).Bio);
            Assert.Equal("Reg", (await idp.GetUserProfile(me, name)).FirstName);
            // FullProfileUpdateAsync replaces the whole profile: Bio, left out of the request,
            // comes back null, and OpenToSearch true makes the user findable through
            // QueryOpenToSearchUsers.
            XUserProfileDto full = await idp.FullProfileUpdateAsync(me, name, new XProfileUpdateRequest { FirstName = "Full", OpenToSearch = true });
            Assert.Equal(("Full", (string)null), (full.FirstName, full.Bio));
            Assert.Equal(name, (await idp.QueryOpenToSearchUsers(me, new XQuery { Filter = name })).Items.Single().UserName);

            await idp.AddAvatar(me, Picture("one.png"));
            // Avatars list in upload order, and the profile returned by AddAvatars has its Avatar
            // set to the path of the last uploaded picture.
            XUserProfileDto three = await idp.AddAvatars(me, new FormFileCollection { Picture("two.png", "files"), Picture("three.png", "files") });
            XQueryResult<XProfileImage> avatars = await idp.QueryAvatars(me, name, new XQuery());
            Assert.Equal(new[] { "one.png", "two.png", "three.png" }, avatars.Items.Select(a => a.Name));
            Assert.Equal(avatars.Items.Last().Path, three.Avatar);
            int first = avatars.Items.First().Id;
            // SetAvatar takes an avatar id, and the profile's Avatar becomes /avatars/ followed by
            // that id.
            Assert.Equal("/avatars/" + first, (await idp.SetAvatar(me, first)).Avatar);
            // Ids are passed as one comma-separated string; removing the first and the last of
            // three leaves only two.png.
            XUserProfileDto left = await idp.RemoveAvatars(me, $"{first},{avatars.Items.Last().Id}");
            Assert.Equal("two.png", left.Avatars.Single().Name);
        }

        [Fact]
        public async Task RegistrationConfirmationAndPasswords()
        {
            // A name not taken yet can register, while the email and the mobile number of seeded
            // users cannot.
            Assert.True(await idp.CanRegister(Unique("free")));
            Assert.False(await idp.CanRegister("user@example.com"));
            Assert.False(await idp.CanRegister("+10000000002"));
            XLoginResponse admin = await Login("admin", "Admin#1234");
            XActionRequest invite = Action();
            invite.Email = Unique("invited") + "@example.com";
            // Inviting by email needs the admin's tokens and returns a token.
            Assert.NotNull((await idp.InviteUser(admin, invite)).Token);

            var (name, registrationToken, me) = await Register(Picture("me.png"));
            // A picture attached during registration is already the avatar when the user logs in.
            Assert.StartsWith("/avatars/", me.Profile.Avatar);
            await idp.RequestConfirmRegistration(Action(userName: name));
            // me holds the profile captured at login, so IsEnable is still false here; only the
            // fresh read after ConfirmRegistration shows it true.
            Assert.False(me.Profile.IsEnable);
            // Confirmation reuses the token issued at the start of registration.
            await idp.ConfirmRegistration(Action(registrationToken));
            Assert.True((await idp.GetUserProfile(me, name)).IsEnable);
            XActionRequest change = Action(userName: name);
            change.NewPassword = "Changed#1234";
            await idp.ChangePassword(me, change);

            // Confirmation requests check the password, here the changed one.
            Assert.False(await idp.IsConfirmedEmail(me, name));
            XActionRequest email = Action(userName: name, password: change.NewPassword);
            email.Email = name + "@example.com";
            // The request step returns a token, and the confirm step sends it with the
            // verification code 123456.
            XActionRequest confirmEmail = Action((await idp.RequestConfirmEmail(email)).Token);
            confirmEmail.EmailVerificationCode = "123456";
            await idp.ConfirmEmailAddress(confirmEmail);
            Assert.True(await idp.IsConfirmedEmail(me, name));

            XActionRequest mobile = Action(userName: name, password: change.NewPassword);
            // A random ten-digit number after +1 avoids clashing with mobile numbers already
            // registered.
            mobile.MobileNumber = "+1" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
            XActionRequest confirmMobile = Action((await idp.RequestConfirmMobile(mobile)).Token);
            confirmMobile.MobileVerificationCode = "123456";
            await idp.ConfirmMobileNumber(confirmMobile);
            Assert.True(await idp.IsConfirmedMobile(me, name));

            // The reset is requested by user name alone and carried out with the returned token,
            // neither step sending a password.
            XActionRequest reset = Action((await idp.RequestResetPassword(Action(userName: name, password: null))).Token, password: null);
            reset.NewPassword = "Reset#1234";
            await idp.ResetPassword(reset);
            // A login by the confirmed email with the reset password shows both that the reset
            // took effect and that an email works as UserSelectBy.
            Assert.Equal(name, (await Login(email.Email, "Reset#1234")).Profile.UserName);
        }

        [Fact]
        public async Task FriendshipFollowsAcceptsRejectsAndBlocks()
        {
            var (a, _, aTokens) = await Register();
            var (b, _, bTokens) = await Register();
            // A follow stays Pending until the followed user, b, accepts it.
            Assert.Equal(XFriendshipState.Pending, (await idp.Follow(aTokens, b)).State);
            Assert.Equal(XFriendshipState.Pending, await idp.GetFollowerState(bTokens, a));
            Assert.Equal(XFriendshipState.Accepted, (await idp.AcceptRequest(bTokens, a)).State);
            // After acceptance the relation shows from both sides: a is following b, and b has a
            // as a follower.
            Assert.True(await idp.IsFollowing(aTokens, b) && await idp.IsFollower(bTokens, a));
            Assert.Equal(XFriendshipState.Accepted, await idp.GetFollowingState(aTokens, b));
            XFriendshipInfoDto info = await idp.GetFriendshipInfo(aTokens, b);
            // Seen by a, b has exactly one follower.
            Assert.True(info.IsFollowing && info.Followers == 1);
            Assert.Equal(aTokens.Profile.UserId, (await idp.GetFollower(bTokens, a)).UserId);
            Assert.Equal(bTokens.Profile.UserId, (await idp.GetFollowing(aTokens, b)).DestId);
            Assert.Single(await idp.GetFollowers(bTokens));
            Assert.Single(await idp.GetAllFollowers(bTokens));
            Assert.Equal(new[] { aTokens.Profile.UserId }, await idp.GetFollowersList(bTokens));
            Assert.Single(await idp.GetFollowings(aTokens));
            Assert.Single(await idp.GetAllFollowings(aTokens));
            Assert.Equal(new[] { bTokens.Profile.UserId }, await idp.GetFollowingList(aTokens));
            // QueryFollowers takes the query, the user whose followers are listed, and then the
            // caller's tokens.
            Assert.Equal(a, (await idp.QueryFollowers(new XQuery(), b, aTokens)).Items.Single().Username);
            Assert.Equal(b, (await idp.QueryFollowings(new XQuery(), a, aTokens)).Items.Single().Username);

            // Each of the following steps returns the pair to a state the next step needs:
            // unfollow, follow then Cancel the pending request, follow again then reject.
            await idp.UnFollowFollowing(aTokens, b);
            Assert.False(await idp.IsFollowing(aTokens, b));
            await idp.Follow(aTokens, b);
            Assert.True(await idp.Cancel(aTokens, b));
            await idp.Follow(aTokens, b);
            Assert.Equal(XFriendshipState.Rejected, (await idp.RejectRequest(bTokens, a)).State);
            // The reverse direction: b follows a, a accepts, and a then removes b as a follower.
            await idp.Follow(bTokens, a);
            await idp.AcceptRequest(aTokens, b);
            await idp.UnFollowFollower(aTokens, b);
            Assert.False(await idp.IsFollower(aTokens, b));
            // Once b blocks a, a sees Blocked as its follower state toward b; after UnBlock, b's
            // following state toward a is None.
            Assert.Equal(XFriendshipState.Blocked, (await idp.Block(bTokens, a)).State);
            Assert.Equal(XFriendshipState.Blocked, await idp.GetFollowerState(aTokens, b));
            await idp.UnBlock(bTokens, a);
            Assert.Equal(XFriendshipState.None, await idp.GetFollowingState(bTokens, a));
        }

        [Fact]
        public async Task BanShowsInIsBannedUntilUnBan()
        {
            var (name, _, me) = await Register();
            XLoginResponse admin = await Login("jwtadmin", "JwtAdmin#1234");
            var ids = new XUserNameIdRequest { Ids = new[] { name } };
            // Ban takes user names in Ids and returns the matching user ids; the tokens of
            // jwtadmin are used.
            Assert.Equal(new[] { me.Profile.UserId }, await idp.Ban(admin, ids));
            Assert.True(await idp.IsBanned(admin, name));
            Assert.Equal(new[] { me.Profile.UserId }, await idp.UnBan(admin, ids));
            // After UnBan, IsBanned asked with the user's own tokens answers false.
            Assert.False(await idp.IsBanned(me, name));
        }

        [Fact]
        public async Task OpenActionsReturnTheDecryptedUserInfo()
        {
            // The open actions take a device description and no login tokens.
            XDeviceDto device = idp.GetDevice();
            XOpenActionUserInfoDto info = await idp.GetUserInfo(device, "user");
            Assert.Equal(("user", "Uma", "User"), (info.Username, info.Firstname, info.Lastname));
            // Users come back in the order of the comma-separated names.
            Assert.Equal(new[] { "admin", "agent" }, (await idp.GetUserInfos(device, "admin,agent")).Select(u => u.Username));

            var request = new XOpenActionRequestDto { Action = "GetUserInfo", Payload = "admin", Device = device,
                Timestamp = DateTime.UtcNow.AddMinutes(1).ToTimestamp().ToString() };
            // The checksum is the open-action token of the request itself; the whole request is
            // then serialized to JSON and encrypted with the provider's SecurityProvider for
            // OpenGet.
            request.Checksum = request.ToOpenActionToken();
            XOpenActionInnerDto reply = await idp.OpenGet(new XOpenActionInnerDto { Token = request.Checksum, Payload = idp.SecurityProvider.Encrypt(request.ToJSON()) });
            // The reply is read in two layers: its Payload is JSON of a request whose own Payload
            // is decrypted and then read as user info.
            Assert.Equal("admin", idp.SecurityProvider.Decrypt(reply.Payload.FromJSON<XOpenActionRequestDto>().Payload).FromJSON<XOpenActionUserInfoDto>().Username);
        }

        /// <summary>Authentication whose ticket holds the given stored tokens.</summary>
        private sealed class StoredTokens(AuthenticationProperties properties) : IAuthenticationService
        {
            /// <summary>
            /// Succeeds for any scheme with an empty principal and the given properties, so token
            /// lookups read from those properties; the other members do nothing.
            /// </summary>
            public Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string scheme) =>
                Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(), properties, "stored")));
            public Task ChallengeAsync(HttpContext context, string scheme, AuthenticationProperties p) => Task.CompletedTask;
            public Task ForbidAsync(HttpContext context, string scheme, AuthenticationProperties p) => Task.CompletedTask;
            public Task SignInAsync(HttpContext context, string scheme, ClaimsPrincipal principal, AuthenticationProperties p) => Task.CompletedTask;
            public Task SignOutAsync(HttpContext context, string scheme, AuthenticationProperties p) => Task.CompletedTask;
        }

        /// <summary>
        /// Subclass that passes null for all four base constructor arguments; the test calls only
        /// GetTokenExpiresAt.
        /// </summary>
        private sealed class IdentityController() : XBaseIdentityController(null, null, null, null);

        /// <summary>Without an expires_at header the stored value is used; sign-in stores it as a round-trip date.</summary>
        [Fact]
        public async Task StoredExpiryIsReadAsUnixSeconds()
        {
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
            var properties = new AuthenticationProperties();
            // The invariant culture keeps the stored text independent of the machine culture; the
            // request carries no expires_at header, so readers must parse this value.
            properties.StoreTokens(new[] { new AuthenticationToken { Name = "expires_at", Value = expiresAt.ToString("o", CultureInfo.InvariantCulture) } });
            // IAuthenticationService is the only registered service, so every token lookup goes
            // through StoredTokens.
            var context = new DefaultHttpContext { RequestServices = new ServiceCollection().AddSingleton<IAuthenticationService>(new StoredTokens(properties)).BuildServiceProvider() };
            var controller = new IdentityController { ControllerContext = new ControllerContext { HttpContext = context } };
            // The controller, the context extensions and the xIdentityModels RetrieveTokens must
            // all give the same Unix seconds.
            Assert.Equal(expiresAt.ToUnixTimeSeconds(), await controller.GetTokenExpiresAt());
            Assert.Equal(expiresAt.ToUnixTimeSeconds(), await context.GetTokenExpiresAt());
            Assert.Equal(expiresAt.ToUnixTimeSeconds(), (await context.RetrieveTokens()).ExpiresAt);
            Assert.Equal(expiresAt.ToUnixTimeSeconds(), (await global::xIdentityModels.Extensions.XTokenExtensions.RetrieveTokens(context)).ExpiresAt);
        }

        [Fact]
        public async Task ServerErrorsMapToTheirXExceptionCodes()
        {
            // Fails runs the call, expects an XErrorException and compares its Error.Id with the
            // numeric value of the expected XException.
            async Task Fails(XException code, Func<Task> call) => Assert.Equal((int)code, (await Assert.ThrowsAsync<XErrorException>(call)).Error.Id);
            // A wrong password, an unknown user and an unknown access token map to LoginFailed,
            // NotFound and NotAuthorized.
            await Fails(XException.LoginFailed, () => Login("user", "Wrong#1234"));
            await Fails(XException.NotFound, () => Login(Unique("nobody"), "User#1234"));
            await Fails(XException.NotAuthorized, () => idp.GetUserProfile(new XTokenResponse { AccessToken = Unique("missing") }, "user"));
        }
    }
}
