using System;
using System.Collections.Generic;
using xIdentityModels.Models;
using xCommons.Extensions;
using xIdentityModels.Navigations;
using xIdentityModels.Descriptors;

namespace xIdentityModels.Extensions
{
    /// <summary>
    /// General helper extensions for xModels
    /// </summary>
    public static class XModelExtensions
    {
        /// <summary>
        ///     Convert an source <see cref="XIdentityUserDescriptor"/> descriptor to a new <see cref="XUser"/> model.
        /// </summary>
        /// <param name="source">The <see cref="XIdentityUserDescriptor"/> to convert.</param>
        /// <returns>The converted Identity <see cref="XUser"/> model.</returns>
        public static XUser ToXUser(this XIdentityUserDescriptor source)
        {
            // Only the fields below are copied from the descriptor. Everything else keeps the
            // XUser defaults or the values set after them.
            XUser dest = new XUser();
            dest.Id = source.Id;
            dest.FirstName = source.FirstName;
            dest.LastName = source.LastName;
            dest.UserName = source.UserName;
            dest.Email = source.Email;
            dest.EmailConfirmed = source.EmailConfirmed;
            dest.PhoneNumber = source.PhoneNumber;
            dest.PhoneNumberConfirmed = source.PhoneNumberConfirmed;

            // Set default values.
            dest.IsEnable = true;
            // A converted user always starts enabled, not banned, and with a creation time taken
            // in UTC at conversion.
            dest.IsBanned = false;
            dest.CreationDate = DateTime.UtcNow;
            // The descriptor holds the date as text. DateTime.Parse reads it with the current
            // culture and throws on null or on text it cannot read, so conversion needs a readable
            // date of birth.
            dest.DateOfBirth = DateTime.Parse(source.DateOfBirth);

            return dest;
        }

        /// <summary>
        ///     Check if the given <see cref="XUser"/> class contains the same user content as a continuing <see cref="XIdentityUserDescriptor"/> value.
        /// </summary>
        /// <param name="source">The <see cref="XUser"/> that contains our user information.</param>
        /// <param name="dest">Our user descriptor to compare.</param>
        /// <returns>Our search result.</returns>
        public static bool IsSameAs(this XUser source, XIdentityUserDescriptor dest)
        {
            // Check for possibility of invalid types.
            if (source.IsNull() || dest.IsNull())
                return false;

            // Check and return result.
            var result = source.IsSameContent(dest, new[] {
                nameof(XUser.FirstName),
                nameof(XUser.LastName),
                nameof(XUser.UserName),
                nameof(XUser.Email),
                nameof(XUser.EmailConfirmed),
                nameof(XUser.PhoneNumber),
                nameof(XUser.PhoneNumberConfirmed),
                nameof(XUser.IsEnable),
                nameof(XUser.IsBanned),
                nameof(XUser.DateOfBirth),
            }, null, new[] { new KeyValuePair<string, Func<XUser, XIdentityUserDescriptor, bool>>(
                nameof(XUser.DateOfBirth),
                (user, descriptorUser) =>
                {
                    // Compare by DateTime instead.
                    var descriptorDateOfBirth = DateTime.Parse(descriptorUser.DateOfBirth);
                    // DateOfBirth is text on the descriptor, so this comparer parses it before
                    // comparing it with the user's value. Unreadable text makes DateTime.Parse
                    // throw instead of counting as a mismatch.
                    return DateTime.Equals(user.DateOfBirth, descriptorDateOfBirth);
                }) }, false);

            // A null on either side returns false before this, so two nulls never count as the
            // same user.
            return result;
        }


        /// <summary>
        ///     Check if the given <see cref="XDevice"/> class contains the same content as a continuing <see cref="XDevice"/> value.
        /// </summary>
        /// <param name="source">The <see cref="XDevice"/> that contains our device information.</param>
        /// <param name="dest">Our device class to compare.</param>
        /// <returns>Our search result.</returns>
        public static bool IsSameAs(this XDevice source, XDevice dest)
        {
            // Check for possibility of invalid types.
            if (source.IsNull() || dest.IsNull())
                return false;

            // Check and return result.
            var result = source.Os.ToNormalString() == dest.Os.ToNormalString()
                         && source.OsVersion.ToNormalString() == dest.OsVersion.ToNormalString()
                         && source.Browser.ToNormalString() == dest.Browser.ToNormalString()
                         && source.UserAgent.ToNormalString() == dest.UserAgent.ToNormalString()
                         && source.DeviceType == dest.DeviceType;
            // Devices match only when OS, OS version, browser and user agent agree after
            // normalization and the device types are equal. Ids are not compared, and a null on
            // either side gives false.
            return result;
        }

        /// <summary>
        ///     Converts an source <see cref="XUserClaimsInfoDto"/> token response, to a new <see cref="XTokenResponse" /> representation.
        /// </summary>
        /// <param name="source">The token response information.</param>
        /// <returns>Our new token response representation.</returns>
        public static XTokenResponse ToXTokenResponse(this XUserClaimsInfoDto source)
        {
            // Check for nulls.
            if (source.IsNull() || (source.AccessToken.IsNullOrEmpty() && source.RefreshToken.IsNullOrEmpty())) return null;

            // Create response.
            var result = new XTokenResponse
            {
                AccessToken = source.AccessToken, 
                RefreshToken = source.RefreshToken,
                ExpiresAt = source.ExpiresAt
            };

            // Built whenever at least one token is present, so one of the two may still be null or
            // empty. Null is returned only when the source is null or both tokens are missing.
            return result;
        }
    }
}
