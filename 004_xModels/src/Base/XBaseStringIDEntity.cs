/*
 * Specializes the generic entity base so its key is a string.
 */
namespace xModels.Base
{
    public class XBaseStringIDEntity : XBaseEntity<string>
    {
    }
}
