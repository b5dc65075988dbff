/*
 * Image record for a user holding a name, a thumb and their paths, each required and at most 255
 * characters, plus a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using xIdentityModels.Navigations;
using xModels.Base;

namespace xIdentityModels.Navigations
{
    public class XProfileImage : XBaseIntIDEntity
    {
        public string UserId { get; set; }
        /// <summary>
        /// XUser.Avatars is the inverse side; because this property is not virtual, EF Core
        /// lazy-loading proxies do not load it on access.
        /// </summary>
        [ForeignKey(nameof(UserId))]
        public XUser User { get; set; }

        [Required()]
        [StringLength(255)]
        public string Name { get; set; }
        [Required()]
        [StringLength(255)]
        public string Thumb { get; set; }
        [Required()]
        [StringLength(255)]
        public string Path { get; set; }
        [Required()]
        [StringLength(255)]
        public string ThumbPath { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
