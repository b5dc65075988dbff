/*
 * Carries a user's display details: username, first and last names, and avatar.
 */
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XOpenActionUserInfoDto : XBaseDto
    {
        public string Username { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Avatar { get; set; }
    }
}
