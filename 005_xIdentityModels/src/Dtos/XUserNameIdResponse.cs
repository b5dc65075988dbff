/*
 * Pairs one user id string with the matching user name.
 */
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XUserNameIdResponse : XBaseDto
    {
        public string Id { get; set; }
        public string UserName { get; set; }
    }
}
