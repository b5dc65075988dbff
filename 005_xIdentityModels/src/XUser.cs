/*
 * Identity user with required name, birth and creation fields, profile flags, and navigations to
 * devices, images, friendship rows and role links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;
using xIdentityModels.Constants;
using xIdentityModels.Navigations;

namespace xIdentityModels
{
    public class XUser : IdentityUser
    {
        /// <summary>
        /// Required and StringLength drive model validation and, under EF Core, a non-null column
        /// with a 50-character limit.
        /// </summary>
        [Required]
        [StringLength(50)]
        public string FirstName { get; set; }

        [Required]
        [StringLength(100)]
        public string LastName { get; set; }

        [Required]
        public DateTime DateOfBirth { get; set; }

        [Required]
        public DateTime CreationDate { get; set; }

        public DateTime? LastLogin { get; set; }

        public string Avatar { get; set; }
        
        [Required]
        public XGender Gender { get; set; }

        /// <summary>
        /// Plain bools, so a new user is neither enabled nor banned until they are set.
        /// </summary>
        public bool IsEnable { get; set; }
        public bool IsBanned { get; set; }
        public string Bio { get; set; }
        public string CoverImage { get; set; }
        public bool OpenToSearch { get; set; }



        /// <summary>
        /// Each collection starts as an empty HashSet, so none is null on a new instance.
        /// </summary>
        [InverseProperty(nameof(XDevice.User))]
        public virtual ICollection<XDevice> Devices { get; set; } = new HashSet<XDevice>();
        
        [InverseProperty(nameof(XProfileImage.User))]
        public virtual ICollection<XProfileImage> Avatars { get; set; } = new HashSet<XProfileImage>();

        /// <summary>
        /// InverseProperty ties this collection to XFriendshipFollower.User; those rows also
        /// reference XUser through Dest, so EF Core needs the pairing named.
        /// </summary>
        [InverseProperty(nameof(XFriendshipFollower.User))]
        public virtual ICollection<XFriendshipFollower> Followers { get; set; } = new HashSet<XFriendshipFollower>();

        [InverseProperty(nameof(XFriendshipFollowing.User))]
        public virtual ICollection<XFriendshipFollowing> Followings { get; set; } = new HashSet<XFriendshipFollowing>();

        public virtual ICollection<IdentityUserRole<string>> Roles { get; set; } = new HashSet<IdentityUserRole<string>>();
    }
}
