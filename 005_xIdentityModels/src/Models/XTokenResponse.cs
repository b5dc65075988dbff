/*
 * AccessToken is [Required]; RefreshToken may be null, and ExpiresAt is 0 until set.
 */
using System.ComponentModel.DataAnnotations;

namespace xIdentityModels.Models
{
    public class XTokenResponse
    {
        [Required]
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public long ExpiresAt { get; set; }
    }
}
