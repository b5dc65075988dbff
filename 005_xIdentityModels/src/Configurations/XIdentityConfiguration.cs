/*
 * Holds identity settings as plain settable properties: token signing values, the role set,
 * registration and verification-code rules, messages, and a nested policy tree for lockout,
 * password, sign-in, user-name and profile options. None of these classes has behavior; the values
 * are only stored. No nested object is created by default, so Policy and each of its sub-objects
 * stay null until assigned. The one exception is InvalidUserNames, which starts as an empty set.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using xIdentityModels.Dtos;
using xIdentityModels.Interfaces;

namespace xIdentityModels.Configurations
{
    public class XIdentityConfiguration
    {
        public XIdentityPolicy Policy{ get; set; }
        public string IdentitySecretKey { get; set; }
        public string IdentityIssuer { get; set; }
        public string IdentityAudience { get; set; }
        /// <summary>
        /// HashSet drops duplicate role names under the default case-sensitive string comparison,
        /// so "Admin" and "admin" count as two roles.
        /// </summary>
        public HashSet<string> IdentityRoles { get; set; }
        public string NewUsersRole { get; set; }
        public bool AutoConfirmNewUsersEmail { get; set; }
        public bool AutoConfirmNewUsersPhoneNumber { get; set; }
        public bool RegistrationJustWithInvite { get; set; }
        public bool RequireRegistrationConfirm { get; set; }
        public int MaxNumberOfVerificationCodeSend { get; set; }
        public int DeleyBetweenTwoVerificationCode{ get; set; }
        public int BannedDeviceTimeout { get; set; }
        /// <summary>
        /// Held as a string rather than a TimeSpan, so any reader has to parse it.
        /// </summary>
        public string ActionTokenExpirationDateProvider { get; set; }
        public HashSet<XIdentityMessageDto> IdentityMessages { get; set; }
    }

    public class XIdentityPolicy
    {
        public XIdentityPolicyLockout Lockout { get; set; }
        public XIdentityPolicyPassword Password { get; set; }
        public XIdentityPolicySignIn SignIn { get; set; }
        public XIdentityPolicyUser User { get; set; }
        public XIdentityProfile Profile { get; set; }
    }

    public class XIdentityPolicyLockout
    {
        public string LockoutTimeSpanProvider { get; set; }
        /// <summary>
        /// A byte limits the count to the range 0 to 255.
        /// </summary>
        public byte MaxFailedAccessAttempts { get; set; }
        public bool AllowedForNewUsers { get; set; }
    }

    public class XIdentityPolicyPassword
    {
        public bool RequireDigit { get; set; }
        /// <summary>
        /// As a byte, this value cannot exceed 255.
        /// </summary>
        public byte RequiredLength { get; set; }
        public byte RequiredUniqueChars { get; set; }
        public bool RequireLowercase { get; set; }
        public bool RequireNonAlphanumeric { get; set; }
        public bool RequireUppercase { get; set; }
    }

    public class XIdentityPolicySignIn
    {
        public bool RequiredEnabled { get; set; }
        public bool RequireConfirmedEmail { get; set; }
        public bool RequireConfirmedPhoneNumber { get; set; }
    }

    public class XIdentityPolicyUser
    {
        public string AllowedUserNameCharacters { get; set; }
        /// <summary>
        /// Starts as an empty set, so it is not null unless null is assigned explicitly.
        /// </summary>
        public ICollection<string> InvalidUserNames { get; set; } = new HashSet<string>();
        public bool RequireUniqueEmail { get; set; }
        /// <summary>
        /// As bytes, MinLength and MaxLength are each limited to 0 to 255.
        /// </summary>
        public byte MinLength { get; set; }
        public byte MaxLength { get; set; }
        public int MinAgeForRegistration { get; set; }
        public int MaxAgeForRegistration { get; set; }
    }

    public class XIdentityProfile
    {
        public bool ContainsEmail { get; set; }
        public bool ContainsPhoneNumber { get; set; }
        public bool ContainsRoles { get; set; }
        public bool ContainsDateOfBirth { get; set; }
        public bool ContainsLastLogin { get; set; }
        public bool ContainsCreationDate { get; set; }
    }
}
