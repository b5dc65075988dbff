/*
 * Input for identity actions, holding optional user, credential, verification-code and device
 * fields; no property is required.
 */
using System;
using xIdentityModels.Navigations;

namespace xIdentityModels.Models
{
    public class XActionRequest
    {
        public string Lang { get; set; } = null;


        public string ActionToken { get; set; } = null;


        public XDevice Device { get; set; } = null;


        public string FirstName { get; set; } = null;
        public string LastName { get; set; } = null;
        /// <summary>
        /// Defaults to DateTime.MinValue, not null, so an omitted value reads as MinValue unless
        /// null is set explicitly.
        /// </summary>
        public DateTime? DateOfBirth { get; set; } = DateTime.MinValue;


        public string UserId { get; set; } = null;
        public string UserName { get; set; } = null;
        public string Email { get; set; } = null;
        public string MobileNumber { get; set; } = null;
        public string Password { get; set; } = null;
        public string NewPassword { get; set; } = null;
        public string EmailVerificationCode { get; set; } = null;
        public string MobileVerificationCode { get; set; } = null;

        /// <summary>
        /// IFormFile is the type ASP.NET Core binds from an uploaded form file.
        /// </summary>
        public Microsoft.AspNetCore.Http.IFormFile Thumbnail { get; set; }

        public string ReturnUrl { get; set; } = null;
    }
}
