/*
 * Picks one identifier from the user's claims data. The requested kind (ID, username, email or
 * mobile number; username by default) is tried first. If that value is empty, or userSelectBy
 * matches none of the cases, the first non-empty of UserId, UserName, Email and PhoneNumber is
 * used, and "" is returned when all are empty.
 */
using xCommons.Extensions;
using xIdentityModels.Models;
using xIdentityModels.Constants;

namespace xIdentityService.Extensions
{
    public static class XUserClaimsInfoDtoExtensions
    {
        public static string GetUserSelectByParam(
            this XUserClaimsInfoDto source,
            XUserSelectBy userSelectBy = XUserSelectBy.Username
        )
        {
            string result = "";

            switch (userSelectBy)
            {
                case XUserSelectBy.ID:
                    result = source.UserId;
                    break;
                case XUserSelectBy.Username:
                    result = source.UserName;
                    break;
                case XUserSelectBy.Email:
                    result = source.Email;
                    break;
                case XUserSelectBy.MobileNumber:
                    result = source.PhoneNumber;
                    break;
            }

            // For example, asking for Email when Email is empty but UserId is set returns the
            // UserId, so the kind of the result can differ from userSelectBy.
            if (result.IsNullOrEmpty())
            {
                if (!source.UserId.IsNullOrEmpty())
                {
                    result = source.UserId;
                }
                else if (!source.UserName.IsNullOrEmpty())
                {
                    result = source.UserName;
                }
                else if (!source.Email.IsNullOrEmpty())
                {
                    result = source.Email;
                }
                else if (!source.PhoneNumber.IsNullOrEmpty())
                {
                    result = source.PhoneNumber;
                }
            }

            return result;
        }
    }
}
