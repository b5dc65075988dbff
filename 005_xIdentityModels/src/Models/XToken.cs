/*
 * Stored token row holding the token text, its Hash, a UserSelectByParam value, the action it
 * serves in Type, and the device as JSON.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using xCommons.Constants;
using xIdentityModels.Constants;
using System.ComponentModel.DataAnnotations.Schema;
using xIdentityModels.Navigations;
using xCommons.Extensions;
using xModels.Base;

namespace xIdentityModels.Models
{
    public class XToken : XBaseIntIDEntity
    {
        public string Token { get; set; }
        public string Hash { get; set; }
        public string UserSelectByParam { get; set; }

        public string DeviceStr { get; set; }
        /// <summary>
        /// Not mapped; each get parses DeviceStr, and each set replaces it with new JSON.
        /// </summary>
        [NotMapped]
        public XDevice Device 
        {
            get => this.DeviceStr.FromJSON<XDevice>(); 
            set => this.DeviceStr = value.ToJSON();
        }
        public XAction Type { get; set; }
    }
}
