/*
 * Chooses the field used to look up a user; NotSpecified is the zero default.
 */
namespace xIdentityModels.Constants
{
    public enum XUserSelectBy
    {
        NotSpecified,
        ID,
        Username,
        Email,
        MobileNumber
    }
}
