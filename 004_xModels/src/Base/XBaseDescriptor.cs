/*
 * Empty abstract base with no members, for descriptor types to derive from.
 */
using System.ComponentModel.DataAnnotations;

namespace xModels.Base
{
    public abstract class XBaseDescriptor
    {
    }
}
