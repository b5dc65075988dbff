/*
 * Carries the user and device data for a pending action. XActionRequestToken HMACs this object's
 * JSON together with the action, so changing any field after Prepare alters the hashed text and
 * makes Validate fail.
 */
using System;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using xCommons.Extensions;
using xIdentityModels.Constants;
using xIdentityModels.Navigations;

namespace xIdentityModels.Models
{
    public class XActionRequestContext
    {
        public string Lang { get; set; }

        public string UserId { get; set; }
        public string UserName { get; set; }
        public string MobileNumber { get; set; }
        public string MobileVerificationCode { get; set; }
        public bool MobileVerified { get; set; }
        public string Email { get; set; }
        public string EmailVerificationCode { get; set; }
        public bool EmailVerified { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Non-nullable here, unlike XActionRequest.DateOfBirth, so a date is always present in the
        /// hashed JSON.
        /// </summary>
        public DateTime DateOfBirth { get; set; }
        public XDevice Device { get; set; }
        public IFormFile Thubmnail { get; set; }
    }
}
