/*
 * Gender values, where Male is 0, so an unset XGender reads as Male.
 */
namespace xIdentityModels.Constants
{
    public enum XGender
    {
        Male,
        Female,
        NotDefined
    }
}
