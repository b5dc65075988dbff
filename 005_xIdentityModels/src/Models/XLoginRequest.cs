/*
 * Login input where UserSelectBy and Password fail model validation when missing, while Device and
 * Language are optional.
 */
using System.ComponentModel.DataAnnotations;
using xIdentityModels.Navigations;

namespace xIdentityModels.Models
{
    public class XLoginRequest
    {
        [Required]
        public string UserSelectBy { get; set; }

        [Required]
        public string Password { get; set; }

        public XDevice Device { get; set; }

        public string Language { get; set; }
    }
}
