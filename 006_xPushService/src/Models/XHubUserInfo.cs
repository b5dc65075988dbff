/*
 * Carries a hub caller's identity as plain values, filled from token claims by GetUserInfo.
 */
using System;
using System.Collections.Generic;
using xCommons.Extensions;
using xCommons.Helpers;
using xIdentityModels.Constants;
using xModels.Base;

namespace xPushService.Models
{
    /// <summary>
    /// Represent the current user information
    /// </summary>
    public class XHubUserInfo : XBaseDto
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Picture { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public XGender Gender { get; set; }
        public bool IsBanned { get; set; }
        public bool IsEnabled { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        /// <summary>
        /// These hold the numbers read from the exp and auth_time claims. Null means the claim was
        /// absent, while 0 can mean it was present but could not be parsed.
        /// </summary>
        public long? ExpiredOn { get; set; }
        public long? AuthenticatedOn { get; set; }
        public DateTime? BrithDate { get; set; }
        /// <summary>
        /// The collections start as empty sets, so a newly built instance enumerates as empty.
        /// GetUserInfo replaces them with lazy claim sequences that can repeat values.
        /// </summary>
        public IEnumerable<string> Issuers { get; set; } = new HashSet<string>();
        public IEnumerable<string> Audiences { get; set; } = new HashSet<string>();
        public IEnumerable<string> ClientIds { get; set; } = new HashSet<string>();
        public IEnumerable<string> Scopes { get; set; } = new HashSet<string>();
        public IEnumerable<string> Roles { get; set; } = new HashSet<string>();
    }
}
