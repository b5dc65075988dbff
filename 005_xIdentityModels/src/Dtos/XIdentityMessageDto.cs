/*
 * Holds one localized text: a resource title, its language and the translated value.
 */
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XIdentityMessageDto : XBaseDto
    {
        public string Language { get; set; }
        public string ResourceTitle { get; set; }
        public string TranslatedValue { get; set; }
    }
}
