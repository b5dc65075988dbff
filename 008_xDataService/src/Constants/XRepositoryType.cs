/*
 * Lists three repository kinds, each tagged with its text form through StringValue; EF is 0, the
 * unset value.
 */
using xExceptions.Attributes;

namespace xDataService.Constants
{
    public enum XRepositoryType
    {
        [StringValue("EF")]
        EF = 0,

        [StringValue("Mongo")]
        Mongo = 1,

        [StringValue("InMemory")]
        InMemory = 2
    }
}
