/*
 * Empty abstract marker base that the DTO types here derive from.
 */
using System.ComponentModel.DataAnnotations;

namespace xModels.Base
{
    public abstract class XBaseDto
    {

    }
}
