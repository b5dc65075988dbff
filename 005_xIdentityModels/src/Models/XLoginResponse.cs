/*
 * Adds a profile DTO to the inherited access, refresh and expiry fields.
 */
using xIdentityModels.Dtos;
using xIdentityModels.Navigations;

namespace xIdentityModels.Models
{
    public class XLoginResponse : XTokenResponse
    {
        public XUserProfileDto Profile { get; set; }
    }
}
