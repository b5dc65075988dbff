/*
 * Defines error codes whose numbers are grouped by hundreds, each carrying a human-readable
 * message in its StringValue attribute. The message lives only in the attribute, so C# code can
 * reach it only by reflecting over the enum field, not through the enum value itself.
 */
using xExceptions.Attributes;

namespace xExceptions.Constants
{
    /// <summary>
    /// Every member has an explicit number, so reordering or inserting members leaves existing
    /// values unchanged; within each hundred the numbers run without gaps, for example 100 through
    /// 114.
    /// </summary>
    public enum XException
    {
        /// <summary>
        /// Codes 100 to 114 cover input that failed validation, from dates and tokens to email,
        /// password, file and username.
        /// </summary>
        [StringValue("Invalid Data ...")]
        InvalidData = 100,
        [StringValue("Invalid Date ...")]
        InvalidDate = 101,
        [StringValue("Bad Request ...")]
        BadRequest = 102,
        [StringValue("Invalid Args ...")]
        InvalidArgs = 103,
        [StringValue("Invalid Message ...")]
        InvalidMessage = 104,
        [StringValue("Invalid Token ...")]
        InvalidToken = 105,
        [StringValue("Invalid Verification Code ...")]
        InvalidVerificationCode = 106,
        [StringValue("Invalid Email Address ...")]
        InvalidEmailAddress = 107,
        [StringValue("Invalid Mobile Number ...")]
        InvalidMobileNumber = 108,
        [StringValue("Invalid Password ...")]
        InvalidPassword = 109,
        [StringValue("Inavlid Url ...")]
        InavlidUrl = 110,
        [StringValue("Invalid Device ...")]
        InvalidDevice = 111,
        [StringValue("Invalid Profile Image ...")]
        InvalidProfileImage = 112,
        [StringValue("Invalid File ...")]
        InavlidFile = 113,
        [StringValue("Invalid Username ...")]
        InvalidUserName = 114,
        /// <summary>
        /// Codes 200 to 203 cover lookup and permission outcomes.
        /// </summary>
        [StringValue("Not Found ...")]
        NotFound = 200,
        [StringValue("Not Allowed ...")]
        NotAllowed = 201,
        [StringValue("Not Authorized ...")]
        NotAuthorized = 202,
        [StringValue("Not Visible ...")]
        NotVisible = 203,
        /// <summary>
        /// Codes 300 to 314 cover account, device and user state. This message, like those for 304
        /// and 305, holds a {0} composite-format slot and stays incomplete until one value is
        /// formatted into it.
        /// </summary>
        [StringValue("Account Locked out Until:{0}")]
        AccountLockedOut = 300,
        [StringValue("Login Failed ...")]
        LoginFailed = 301,
        [StringValue("User Registered Before ...")]
        UserRegisteredBefore = 302,
        [StringValue("User Disabled ...")]
        UserDisabled = 303,
        [StringValue("Device Banned Until:{0}")]
        DeviceBanned = 304,
        [StringValue("You can't Request Verification code Until:{0}")]
        VerificationCodeResendNotAllowed = 305,
        [StringValue("Passwords Same ...")]
        PasswordsSame = 306,
        [StringValue("Mobiles Same ...")]
        MobilesSame = 307,
        [StringValue("Emails Same ...")]
        EmailsSame = 308,
        [StringValue("Mobile In Used ...")]
        MobileInUsed = 309,
        [StringValue("Email In Used ...")]
        EmailInUsed = 310,
        [StringValue("Mobile Not Confirmed ...")]
        MobileNotConfirmed = 311,
        [StringValue("Email Not Confirmed ...")]
        EmailNotConfirmed = 312,
        [StringValue("Post Banned ...")]
        PostBanned = 313,
        [StringValue("User Banned ...")]
        UserBanned = 314,
        /// <summary>
        /// Codes 400 to 406 are general failures such as duplicates, expiry and timeouts.
        /// </summary>
        [StringValue("Unknown Error ...")]
        Unknown = 400,
        [StringValue("Duplicate ...")]
        Duplicate = 401,
        [StringValue("Action Failed ...")]
        ActionFailed = 402,
        [StringValue("Expired Date ...")]
        ExpiredDate = 403,
        [StringValue("Unavailable ...")]
        Unavailable = 404,
        [StringValue("Max Allowed Tag Exceeded ...")]
        MaxAllowedTagExceeded = 405,

        [StringValue("Timed out ...")]
        Timeout = 406,
        /// <summary>
        /// Codes 500 to 503 cover uploaded file and media limits.
        /// </summary>
        [StringValue("Empty File ...")]
        EmptyFile = 500,
        [StringValue("max File size exceeded ...")]
        MaxFileSizeExceeded = 501,
        [StringValue("Unsupported File Type ...")]
        UnsupportedFileType = 502,
        [StringValue("Max Allowed Media Exceeded ...")]
        MaxAllowedMediaExceeded = 503,
        /// <summary>
        /// Codes 600 to 602 report configuration and service startup failures.
        /// </summary>
        [StringValue("Invalid Configuration ...")]
        InvalidConfiguration = 600,
        [StringValue("Storage Service Initiallization Failed ...")]
        StorageServiceInitialFailed = 601,
        [StringValue("Message Service Initialization Failed ...")]
        MessageServiceInitialFailed = 602

    }



}
