/*
 * Specializes the generic entity DTO base so its key is a string.
 */
namespace xModels.Base
{
    public class XBaseStringIDEntityDto : XBaseEntityDto<string>
    {
    }
}
