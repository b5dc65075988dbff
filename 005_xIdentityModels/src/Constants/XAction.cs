/*
 * Names the steps of identity actions, numbered from 0.
 */
namespace xIdentityModels.Constants
{
    public enum XAction
    {
        /// <summary>
        /// Authentication is 0, and each later member counts up by one, so Finish is 11.
        /// </summary>
        Authentication,
        Invite,
        Registration,
        RequestMobileVerificationCode,
        ConfirmMobileNumber,
        RequestEmailVerificationCode,
        ConfirmEmailAddress,
        AddAccountInfo,
        AttachProfileImage,
        RequestResetPassword,
        ProfileAction,
        Finish
    }
}
