/*
 * Declares a class with no members in the constants namespace.
 */
namespace xIdentityModels.Constants
{
    public class xIdentityModelsConstants
    {
    }
}
