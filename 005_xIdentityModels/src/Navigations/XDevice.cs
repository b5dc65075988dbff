/*
 * Device description entity. UserId is the foreign key to the owning XUser, whose Devices
 * collection is the inverse side.
 */
using System.ComponentModel.DataAnnotations.Schema;
using xCommons.Constants;
using xModels.Base;

namespace xIdentityModels.Navigations
{
    public class XDevice : XBaseIntIDEntity
    {
        public string Os { get; set; }
        public string OsVersion { get; set; }
        public string Browser { get; set; }
        public string UserAgent { get; set; }
        public XDeviceType DeviceType { get; set; }

        public string UserId { get; set; }

        [ForeignKey(nameof(UserId))]
        public virtual XUser User { get; set; }
    }
}
