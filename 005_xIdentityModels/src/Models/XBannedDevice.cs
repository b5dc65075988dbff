/*
 * Records a ban time and the banned device, which is stored as JSON in DeviceStr.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using xCommons.Extensions;
using xIdentityModels.Navigations;
using xModels.Base;

namespace xIdentityModels.Models
{
    public class XBannedDevice : XBaseIntIDEntity
    {
        public DateTime BannedOn { get; set; }
        public string DeviceStr { get; set; }

        /// <summary>
        /// Not mapped, so each read calls FromJSON on DeviceStr; edits to the result persist only
        /// when assigned back.
        /// </summary>
        [NotMapped]
        public XDevice Device
        {
            get => this.DeviceStr.FromJSON<XDevice>();
            set => this.DeviceStr = value.ToJSON();
        }
    }
}
