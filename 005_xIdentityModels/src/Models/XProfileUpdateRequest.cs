/*
 * Profile and account fields for an update. The nullable flags and dates can stay null, which is
 * distinct from false or from a given date.
 */
using System;
using System.Collections.Generic;
using xIdentityModels.Constants;

namespace xIdentityModels.Models
{
    public class XProfileUpdateRequest
    {
        public string Email { get; set; }
        public bool? EmailConfirmed { get; set; }
        public string PhoneNumber { get; set; }
        public bool? PhoneNumberConfirmed { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Avatar { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? LastLogin { get; set; }
        public XGender? Gender { get; set; }
        public bool? IsEnable { get; set; }
        public bool? IsBanned { get; set; }


        public string Bio { get; set; }
        public string CoverImage { get; set; }
        /// <summary>
        /// A plain bool, so it is false whenever the sender omits it.
        /// </summary>
        public bool OpenToSearch { get; set; }


        /// <summary>
        /// Starts as an empty HashSet, so by default it is non-null and repeated role names
        /// collapse.
        /// </summary>
        public ICollection<string> Roles { get; set; } = new HashSet<string>();
    }
}
