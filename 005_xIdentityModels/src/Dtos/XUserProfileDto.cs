/*
 * Defines the JSON shape of a user profile for Newtonsoft.Json, building on XBaseDto. Each
 * property maps to a camelCase key and is optional on read (Required.Default). When a value is
 * null, its key is left out on write. Reference fields and nullable dates therefore vanish from
 * the output when unset. Bool and enum members can never be null, so the null rule does not apply
 * to them, and by default they are written even when false or zero. Roles and Avatars start as
 * empty sets.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using xIdentityModels.Constants;
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XUserProfileDto : XBaseDto
    {
        [JsonProperty("userId", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }

        [JsonProperty("userName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string UserName { get; set; }

        [JsonProperty("email", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("emailConfirmed", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool EmailConfirmed { get; set; }

        [JsonProperty("phoneNumber", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string PhoneNumber { get; set; }

        [JsonProperty("phoneNumberConfirmed", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool PhoneNumberConfirmed { get; set; }

        [JsonProperty("firstName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }

        [JsonProperty("lastName", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }

        /// <summary>
        /// A null date of birth leaves the "dateOfBirth" key out, instead of writing null.
        /// </summary>
        [JsonProperty("dateOfBirth", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? DateOfBirth { get; set; }

        [JsonProperty("creationDate", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? CreationDate { get; set; }

        [JsonProperty("lastLogin", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? LastLogin { get; set; }

        [JsonProperty("avatar", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Avatar { get; set; }

        /// <summary>
        /// XGender cannot be null, so an unset profile serializes with Male, the zero value.
        /// </summary>
        [JsonProperty("gender", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public XGender Gender { get; set; }

        [JsonProperty("bio", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Bio { get; set; }

        [JsonProperty("coverImage", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string CoverImage { get; set; }

        /// <summary>
        /// Defaults to false, and because it is a bool it is not affected by the null-skipping
        /// rule.
        /// </summary>
        [JsonProperty("openToSearch", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool OpenToSearch { get; set; }

        /// <summary>
        /// When no friendship data is attached, this stays null and the "friendshipInfo" key is
        /// omitted.
        /// </summary>
        [JsonProperty("friendshipInfo", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public XFriendshipInfoDto FriendshipInfo { get; set; }

        [JsonProperty("isEnable", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool IsEnable { get; set; }

        [JsonProperty("isBanned", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public bool IsBanned { get; set; }

        /// <summary>
        /// The initializer keeps this non-null. By default Newtonsoft.Json adds incoming items to
        /// this existing set rather than replacing it, and HashSet drops repeated role names.
        /// </summary>
        [JsonProperty("roles", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<string> Roles { get; set; } = new HashSet<string>();

        /// <summary>
        /// Whether two avatars count as duplicates depends on XProfileImageDto's Equals and
        /// GetHashCode.
        /// </summary>
        [JsonProperty("avatars", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<XProfileImageDto> Avatars { get; set; } = new HashSet<XProfileImageDto>();
    }
}
