using System;
using System.Collections.Generic;
using System.Linq;
using xCommons.Extensions;
using xIdentityModels.Configurations;
using xIdentityModels.Dtos;
using xIdentityModels.Models;
using xIdentityModels.Navigations;

namespace xIdentityModels.Extensions
{
    /// <summary>
    /// Custom Model extensions for xIdentityModels.
    /// </summary>
    public static class xIdentityModelsExtensions
    {
        /// <summary>
        ///     Converts a given <see cref="XUser"/> to its DTO representation (<see cref="XUserProfileDto"/>).
        /// </summary>
        /// <param name="source">Our <see cref="XUser"/> entity.</param>
        /// <param name="isAdmin">Check if we're an administrator, and hence, returning all sensitive information, no matter the configuration.</param>
        /// <param name="isSameUser">Check if we're possibly fetching our own profile.</param>
        /// <param name="roles">The roles our user contains.</param>
        /// <param name="friendship">The friendship information, if any.</param>
        /// <param name="profileConfig">The identity configuration for profile.</param>
        /// <returns>Our new <see cref="XUserProfileDto"/> representation.</returns>
        public static XUserProfileDto ToXProfileDto(this XUser source, bool isAdmin = false, bool isSameUser = false, IEnumerable<string> roles = null, XFriendshipInfoDto friendship = null, XIdentityProfile profileConfig = null)
        {
            // Stays null when the user is null or default, so the caller gets null back rather
            // than an empty profile.
            XUserProfileDto dto = null;

            // Ensure roles are not null.
            if (roles == null)
                roles = new List<string>();

            // Convert our user as long as it's not null.
            if (!source.IsNullOrDefault())
                dto = new XUserProfileDto
                {
                    Bio = source.Bio,
                    UserId = source.Id,
                    Email = source.Email,
                    Roles = roles.ToList(),
                    Avatar = source.Avatar,
                    IsEnable = source.IsEnable,
                    IsBanned = source.IsBanned,
                    UserName = source.UserName,
                    LastName = source.LastName,
                    FriendshipInfo = friendship,
                    FirstName = source.FirstName,
                    LastLogin = source.LastLogin,
                    CoverImage = source.CoverImage,
                    PhoneNumber = source.PhoneNumber,
                    OpenToSearch = source.OpenToSearch,
                    Gender = source.Gender,
                    DateOfBirth = source.DateOfBirth,
                    EmailConfirmed = source.EmailConfirmed,
                    CreationDate = source.CreationDate,
                    PhoneNumberConfirmed = source.PhoneNumberConfirmed,
                    Avatars = source.Avatars.Select(pfi => new XProfileImageDto { Id = pfi.Id, Name = pfi.Name, CreationDate = pfi.CreationDate, Path = pfi.Path, Thumb = pfi.Thumb, ThumbPath = pfi.ThumbPath }).ToList(),
                };

            // Nothing to filter without a user.
            if (dto == null)
                return null;

            // Filter our DTO output based on the request itself.

            // Remove our friendship info if the same user.
            if (isSameUser) dto.FriendshipInfo = null;

            // Remove our email if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsEmail)))
            {
                // Every filter below uses the same rule. A field survives only for an admin, for
                // the same user, or when a profile configuration is given and its matching flag is
                // set. A null configuration hides all of these fields from other viewers. The
                // confirmed flag is cleared along with the address so it says nothing about the
                // hidden value. Hidden strings become empty, hidden dates null, and hidden roles
                // an empty list.
                dto.Email = string.Empty;
                dto.EmailConfirmed = false;
            }

            // Remove our phone number if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsPhoneNumber)))
            {
                // As with email, the confirmed flag is cleared together with the number it
                // describes.
                dto.PhoneNumber = string.Empty;
                dto.PhoneNumberConfirmed = false;
            }

            // Remove our lastLogin if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsLastLogin)))
                dto.LastLogin = null;

            // Remove our dateOfBirth if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsDateOfBirth)))
                dto.DateOfBirth = null;

            // Remove our creationDate if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsCreationDate)))
                dto.CreationDate = null;

            // Remove our roles if not admin and not the same user based on our configurations.
            if (!(isAdmin || isSameUser || (!profileConfig.IsNullOrDefault() && profileConfig.ContainsRoles)))
                dto.Roles = new List<string>();

            // Return new object.
            return dto;
        }

        /// <summary>
        ///     Check if the given <see cref="XUserClaimsInfoDto"/> class contains roles within any given string array.
        /// </summary>
        /// <param name="source">The <see cref="XUserClaimsInfoDto"/> that contains our roles.</param>
        /// <param name="roles">Our list of roles.</param>
        /// <returns>Our search result.</returns>
        public static bool HasAccess(this XUserClaimsInfoDto source, string[] roles)
        {
            // Check and return result, if any.
            var result = !source.IsNullOrDefault() && source.Roles.Any(r => roles.Any(ar => r.ToNormalString() == ar.ToNormalString()));
            // True when any held role equals any requested role after both are normalized. A null
            // or default source gives false, and so does an empty roles array. The roles array
            // itself must not be null, since Any would throw on it.
            return result;
        }

        /// <summary>
        ///     Check if the given <see cref="XUser"/> class contains the given selector.
        /// </summary>
        /// <param name="source">The <see cref="XUser"/> that contains our user information.</param>
        /// <param name="userSelectByParam">Our user selector.</param>
        /// <returns>Our search result.</returns>
        public static bool ContainsUserSelectByParam(this XUser source, string userSelectByParam)
        {
            // Check and return result, if any.
            var result = !source.IsNull() && !userSelectByParam.IsNullOrEmpty()
                                          && (source.Id == userSelectByParam
                                              || source.Email.ToNormalString() == userSelectByParam.ToNormalString()
                                              || source.UserName.ToNormalString() == userSelectByParam.ToNormalString()
                                              || source.PhoneNumber.ToNormalString() == userSelectByParam.ToNormalString());
            // Matching any one field is enough. Id is compared exactly, while email, username and
            // phone number are compared after normalizing both sides. A null user or a null or
            // empty selector gives false.
            return result;
        }
    }
}
