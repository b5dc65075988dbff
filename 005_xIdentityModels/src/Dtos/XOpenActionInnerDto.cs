/*
 * Pairs a token string with a payload string, both kept as raw text.
 */
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XOpenActionInnerDto : XBaseDto
    {
        public string Token { get; set; }
        public string Payload { get; set; }
    }
}
