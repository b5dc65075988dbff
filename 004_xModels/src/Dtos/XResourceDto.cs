/*
 * A resource name with its value in each language; Locales starts as an empty HashSet, so it is
 * not null until a caller sets it.
 */
using System.Collections.Generic;
using xModels.Base;

namespace xModels.Dtos
{
    public class XLocaleResourceDto : XBaseDto
    {
        public string Language { get; set; }

        public string Value { get; set; }
    }
    public class XResourceDto : XBaseDto
    {
        public string Resource { get; set; }
        public IEnumerable<XLocaleResourceDto> Locales { get; set; } = new HashSet<XLocaleResourceDto>();
    }
}
