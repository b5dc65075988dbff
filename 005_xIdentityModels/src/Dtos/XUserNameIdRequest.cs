/*
 * Requests data for several users by passing their id strings as any enumerable sequence.
 */
using System.Collections.Generic;
using xModels.Base;

namespace xIdentityModels.Dtos
{
    public class XUserNameIdRequest : XBaseDto
    {
        public IEnumerable<string> Ids { get; set; }
    }
}
