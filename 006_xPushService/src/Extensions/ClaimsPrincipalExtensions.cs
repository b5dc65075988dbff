/*
 * Turns the claims of a SignalR hub caller into an XHubUserInfo, and returns null when the caller,
 * its user or its claims fail the IsNull and HasChild checks. Each scalar field reads the first
 * claim of one fixed type. Identity strings fall back to an empty string, Email and PhoneNumber
 * stay null, and flags become false when their claim is absent or cannot be parsed. Multi-valued
 * claim types such as iss, aud, scope and role are gathered as sequences instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using xCommons.Extensions;
using xCommons.Helpers;
using xPushService.Models;

namespace xPushService.Extensions
{
    public static class ClaimsPrincipalExtensions
    {
        public static XHubUserInfo GetUserInfo(this HubCallerContext source)
        {
            XHubUserInfo result = null;

            // The checks run in order: source before source.User, and User before its Claims, so
            // each member is read only after the one holding it has passed.
            if (source.IsNull() || source.User.IsNull() || !source.User.Claims.HasChild())
            {
                return result;
            }

            // FirstOrDefault keeps only the first value of a repeated claim type, and the
            // null-conditional with ?? turns a missing claim into an empty string.
            result = new XHubUserInfo
            {
                UserId = source.User.Claims.FirstOrDefault(c => c.Type == "sub")?.Value ?? ""
                , UserName = source.User.Claims.FirstOrDefault(c => c.Type == "unique_name")?.Value ?? ""
                , FirstName = source.User.Claims.FirstOrDefault(c => c.Type == "given_name")?.Value ?? ""
                , LastName = source.User.Claims.FirstOrDefault(c => c.Type == "family_name")?.Value ?? ""
                , Picture = source.User.Claims.FirstOrDefault(c => c.Type == "picture")?.Value ?? "",
            };

            // Unlike the fields above, these two have no fallback and stay null when the claim is
            // missing.
            result.Email = source.User.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
            result.PhoneNumber = source.User.Claims.FirstOrDefault(c => c.Type == "phone_number")?.Value;

            var genderRaw = source.User.Claims.FirstOrDefault(c => c.Type == "gender")?.Value;

            // An absent or empty gender claim maps to NotDefined, and any other text is passed to
            // GetValue for conversion to XGender.
            if (genderRaw.IsNullOrEmpty())
            {
                result.Gender = xIdentityModels.Constants.XGender.NotDefined;
            }
            else
            {
                result.Gender = genderRaw.GetValue<xIdentityModels.Constants.XGender>();
            }

            var isBannedRaw = source.User.Claims.FirstOrDefault(c => c.Type == "is_banned")?.Value;

            if (!isBannedRaw.IsNullOrEmpty())
            {
                var isBannedResult = false;
                // TryParse ignores case and leaves false when it fails, so "True" or "TRUE" give
                // true, while "1" or "yes" give false, the same as a missing claim.
                bool.TryParse(isBannedRaw, out isBannedResult);

                result.IsBanned = isBannedResult;
            }
            else
            {
                result.IsBanned = false;
            }

            var isEnabledRaw = source.User.Claims.FirstOrDefault(c => c.Type == "is_enabled")?.Value;

            if (!isEnabledRaw.IsNullOrEmpty())
            {
                var isEnabledResult = false;
                bool.TryParse(isEnabledRaw, out isEnabledResult);

                result.IsEnabled = isEnabledResult;
            }
            else
            {
                result.IsEnabled = false;
            }

            var emailVerifiedRaw = source.User.Claims.FirstOrDefault(c => c.Type == "email_verified")?.Value;

            if (!emailVerifiedRaw.IsNullOrEmpty())
            {
                var emailVerifiedResult = false;
                bool.TryParse(emailVerifiedRaw, out emailVerifiedResult);

                result.EmailConfirmed = emailVerifiedResult;
            }
            else
            {
                result.EmailConfirmed = false;
            }

            var phoneNumberVerifiedRaw = source.User.Claims.FirstOrDefault(c => c.Type == "phone_number_verified")?.Value;

            if (!phoneNumberVerifiedRaw.IsNullOrEmpty())
            {
                var phoneNumberVerifiedResult = false;
                bool.TryParse(phoneNumberVerifiedRaw, out phoneNumberVerifiedResult);

                result.PhoneNumberConfirmed = phoneNumberVerifiedResult;
            }
            else
            {
                result.PhoneNumberConfirmed = false;
            }

            var expRaw = source.User.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;

            if (!expRaw.IsNullOrEmpty())
            {
                long expResult = default;
                // A present claim that fails to parse leaves expResult at 0, so ExpiredOn becomes
                // 0 rather than null; "abc" gives 0 and "12345" gives 12345.
                long.TryParse(expRaw, out expResult);

                result.ExpiredOn = expResult;
            }
            else
            {
                result.ExpiredOn = null;
            }

            var authRaw = source.User.Claims.FirstOrDefault(c => c.Type == "auth_time")?.Value;

            if (!authRaw.IsNullOrEmpty())
            {
                long authResult = default;
                long.TryParse(authRaw, out authResult);

                result.AuthenticatedOn = authResult;
            }
            else
            {
                result.AuthenticatedOn = null;
            }

            // BrithDate is set only when the claim has text, and otherwise keeps its default null.
            // DateTime.TryParse uses the current culture, and text it cannot read stores
            // DateTime.MinValue.
            var birthDateRaw = source.User.Claims.FirstOrDefault(c => c.Type == "birthdate")?.Value ?? "";

            if (!birthDateRaw.IsNullOrEmpty())
            {
                DateTime birthDateResult = default;
                DateTime.TryParse(birthDateRaw, out birthDateResult);

                result.BrithDate = birthDateResult;
            }

            // Where and Select are deferred, so each of these sequences reads User.Claims again
            // every time it is enumerated. Each keeps duplicate values and is empty when no claim
            // of that type exists.
            result.Issuers = source.User.Claims.Where(c => c.Type == "iss")?.Select(c => c.Value)
                ?? new HashSet<string>();

            result.Audiences = source.User.Claims.Where(c => c.Type == "aud")?.Select(c => c.Value)
                ?? new HashSet<string>();

            result.ClientIds = source.User.Claims.Where(c => c.Type == "client_id")?.Select(c => c.Value)
                ?? new HashSet<string>();

            result.Scopes = source.User.Claims.Where(c => c.Type == "scope")?.Select(c => c.Value)
                ?? new HashSet<string>();

            result.Roles = source.User.Claims.Where(c => c.Type == "role")?.Select(c => c.Value)
                ?? new HashSet<string>();

            return result;
        }
    }
}
