/*
 * Stored verification code with its try count and last try time, plus the action request token and
 * the device, each kept as a JSON string.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using xCommons.Extensions;
using xIdentityModels.Navigations;
using xModels.Base;

namespace xIdentityModels.Models
{
    public class XVerificationRequest : XBaseIntIDEntity
    {
        [Required]
        public string VerificationCode { get; set; }
        public int NumberOfTries { get; set; }
        public DateTime LastTryOn { get; set; }

        [NotMapped]
        public XActionRequestToken Request { 
            get => this.RequestStr.FromJSON<XActionRequestToken>();
            set => this.RequestStr = value.ToJSON();
        }
        public string RequestStr { get; set; }

        [NotMapped]
        public XDevice Device
        {
            get => this.DeviceStr.FromJSON<XDevice>();
            set => this.DeviceStr = value.ToJSON();
        }
        public string DeviceStr { get; set; }
    }

}
