/*
 * Builds a read-only snapshot of a user from a token's claims. The constructor copies the access
 * token, refresh token and expiry, then reads each field from the first claim of a matching type.
 * Text claims become strings; flags are parsed with Boolean.TryParse, times with long.TryParse and
 * the birth date with DateTime.TryParse, each falling back to a default. Multi-valued claims such
 * as iss, aud and role become string sequences, and XDefaultUserRoleHelper checks Roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;
using xCommons.Constants;
using xCommons.Extensions;
using xCommons.Helpers;
using xExceptions.Constants;
using xIdentityModels.Constants;
using xModels.Base;

namespace xIdentityModels.Models
{
    public class XUserClaimsInfoDto : XBaseDto
    {
        #region Ctor

        /// <summary>
        /// Leaves the strings null, the flags false, ExpiredOn null, Gender at default(XGender) and
        /// the five sequences as empty sets.
        /// </summary>
        public XUserClaimsInfoDto()
        {
        }

        /// <summary>
        /// Claim types are compared with ==, so matching is exact and case-sensitive.
        /// </summary>
        public XUserClaimsInfoDto(
            string accessToken,
            string refreshToken,
            long expiresAt,
            IEnumerable<Claim> claims
            )
        {
            // Throws InvalidToken when claims is null or the access token is null or empty. No
            // object is built from such input.
            if (claims.IsNull() || accessToken.IsNullOrEmpty())
            {
                XException.InvalidToken.Throw(null);
            }

            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresAt = expiresAt;

            if (!claims.IsNull())
            {
                // Missing sub, unique_name, given_name, family_name and picture claims become
                // empty strings, while Email, PhoneNumber, Bio and CoverImage stay null.
                UserId = claims.FirstOrDefault(c => c.Type == "sub")?.Value ?? "";
                UserName = claims.FirstOrDefault(c => c.Type == "unique_name")?.Value ?? "";
                FirstName = claims.FirstOrDefault(c => c.Type == "given_name")?.Value ?? "";
                LastName = claims.FirstOrDefault(c => c.Type == "family_name")?.Value ?? "";
                Picture = claims.FirstOrDefault(c => c.Type == "picture")?.Value ?? "";
                Email = claims.FirstOrDefault(c => c.Type == "email")?.Value;
                PhoneNumber = claims.FirstOrDefault(c => c.Type == "phone_number")?.Value;
                Bio = claims.FirstOrDefault(c => c.Type == "bio")?.Value;
                CoverImage = claims.FirstOrDefault(c => c.Type == "cover_image")?.Value;
                var openToSearch = claims.FirstOrDefault(c => c.Type == "open_to_search")?.Value;
                // Boolean.TryParse ignores case: "True" or "true" gives true, while "yes", "1" or
                // a missing claim gives false.
                OpenToSearch = openToSearch.IsNullOrEmpty() ? false : Boolean.TryParse(openToSearch, out bool parsedOpenToSearch) ? parsedOpenToSearch : false;


                var gender = claims.FirstOrDefault(c => c.Type == "gender")?.Value ?? "";
                // A missing gender claim gives XGender.Male; any other value goes through
                // GetValue<XGender>.
                Gender = gender.IsNullOrEmpty() ? XGender.Male : gender.GetValue<XGender>();

                var isBanned = claims.FirstOrDefault(c => c.Type == "is_banned")?.Value ?? "";
                IsBanned = isBanned.IsNullOrEmpty() ? false : Boolean.TryParse(isBanned, out bool parsedIsBanned) ? parsedIsBanned : false;

                var isEnabled = claims.FirstOrDefault(c => c.Type == "is_enabled")?.Value ?? "";
                // A missing or unparseable is_enabled claim yields false, so the user then reads
                // as not enabled.
                IsEnabled = isEnabled.IsNullOrEmpty() ? false : Boolean.TryParse(isEnabled, out bool parsedIsEnabled) ? parsedIsEnabled : false;

                var emailConfirmed = claims.FirstOrDefault(c => c.Type == "email_verified")?.Value ?? "";
                EmailConfirmed = emailConfirmed.IsNullOrEmpty() ? false : Boolean.TryParse(emailConfirmed, out bool parsedEmailConfirmed) ? parsedEmailConfirmed : false;

                var phoneConfirmed = claims.FirstOrDefault(c => c.Type == "phone_number_verified")?.Value ?? "";
                PhoneNumberConfirmed = phoneConfirmed.IsNullOrEmpty() ? false : Boolean.TryParse(phoneConfirmed, out bool parsedPhoneConfirmed) ? parsedPhoneConfirmed : false;
                

                var exp = claims.FirstOrDefault(c => c.Type == "exp")?.Value ?? "";
                // An exp of "1700000000" gives 1700000000; "abc" gives 0 rather than null; only a
                // missing or empty claim gives null.
                ExpiredOn = exp.IsNullOrEmpty() ? null : (long?)(long.TryParse(exp, out long parsedExp) ? parsedExp : 0L);
                var authTime = claims.FirstOrDefault(c => c.Type == "auth_time")?.Value ?? "";
                AuthenticatedOn = authTime.IsNullOrEmpty() ? null : (long?)(long.TryParse(authTime, out long parsedAuthTime) ? parsedAuthTime : 0L);

                var birthDate = claims.FirstOrDefault(c => c.Type == "birthdate")?.Value ?? "";
                // An unparseable birthdate becomes DateTime.MinValue rather than null, and
                // DateTime.TryParse uses the current culture.
                BrithDate = birthDate.IsNullOrEmpty() ? null :
                    (DateTime?)(DateTime.TryParse(birthDate, out DateTime date) ? date : default(DateTime));

                // Where is deferred, so each enumeration of these five sequences filters the
                // passed-in claims again.
                Issuers = claims.Where(c => c.Type == "iss")?.Select(c => c.Value) ?? new HashSet<string>();
                Audiences = claims.Where(c => c.Type == "aud")?.Select(c => c.Value) ?? new HashSet<string>();
                ClientIds = claims.Where(c => c.Type == "client_id")?.Select(c => c.Value) ?? new HashSet<string>();
                Scopes = claims.Where(c => c.Type == "scope")?.Select(c => c.Value) ?? new HashSet<string>();
                Roles = claims.Where(c => c.Type == "role")?.Select(c => c.Value) ?? new HashSet<string>();
            }
        }

        #endregion Ctor
        #region Properties

        public string AccessToken { get; }
        public string RefreshToken { get; }
        /// <summary>
        /// Copied from the constructor argument, not from the exp claim; ExpiredOn holds the claim
        /// value.
        /// </summary>
        public long ExpiresAt { get; }

        public string UserId { get; }

        public string UserName { get; }

        public string FirstName { get; }
        public string LastName { get; }
        public DateTime? BrithDate { get; }
        public string Picture { get; }
        public string Email { get; }
        public string PhoneNumber { get; }
        /// <summary>
        /// Unlike the other claim fields, Bio, CoverImage and OpenToSearch have setters and can
        /// change after construction.
        /// </summary>
        public string Bio { get; set; }
        public string CoverImage { get; set; }
        public bool OpenToSearch { get; set; }

        public XGender Gender { get; }
        public bool IsBanned { get; }
        public bool IsEnabled { get; }
        public bool EmailConfirmed { get; }
        public bool PhoneNumberConfirmed { get; }

        public long? ExpiredOn { get; }
        public long? AuthenticatedOn { get; }

        /// <summary>
        /// These initializers take effect only on the parameterless path, since the claims
        /// constructor replaces each one.
        /// </summary>
        public IEnumerable<string> Issuers { get; } = new HashSet<string>();
        public IEnumerable<string> Audiences { get; } = new HashSet<string>();
        public IEnumerable<string> ClientIds { get; } = new HashSet<string>();
        public IEnumerable<string> Scopes { get; } = new HashSet<string>();

        /// <summary>
        /// role/roles that the user in
        /// </summary>
        public IEnumerable<string> Roles { get; } = new HashSet<string>();


        #endregion Properties
    }
}
