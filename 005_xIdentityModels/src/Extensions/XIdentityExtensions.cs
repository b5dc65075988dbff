using System;
using xCommons.Extensions;
using xExceptions.Constants;
using xIdentityModels.Models;
using xIdentityModels.Constants;
using System.Collections.Generic;

namespace xIdentityModels.Extensions
{


    /// <summary>
    /// Extensions for plugin Identity.
    /// </summary>
    public static class XIdentityExtensions
    {


        /// <summary>
        ///     Get the Identity user select  type based on a string value.
        /// </summary>
        /// <param name="source">The string value that contains our parameter to fetch and return its select type.</param>
        /// <param name="forceUserSelectByParamNotEmpty">Check if the extracted parameter should be null or cannot be null.</param>
        /// <param name="forceUserSelectByTypeMustSpecified">Check if the extracted parameter should be the exact select type or NotSpecified.</param>
        /// <returns>Our selected user type.</returns>
        /// <exception cref="XException"></exception>
        public static XUserSelectBy GetUserSelectByType(this string source, bool forceUserSelectByParamNotEmpty = true, bool forceUserSelectByTypeMustSpecified = false)
        {
            // Check for null values.
            if (source.IsNullOrEmpty() && forceUserSelectByParamNotEmpty)
                ExceptionExtensions.Throw(XException.InvalidArgs, null);

            // Get the select type.
            XUserSelectBy userSelectBy = XUserSelectBy.NotSpecified;
            // The type is chosen from the normalized form of the value, not the raw input, so the
            // checks below and the caller's later lookup should agree on that form.
            string param = source.ToNormalString();
            // Order decides ties: a value passing more than one test takes the first match. Email
            // is tried before mobile number, then GUID, and anything else falls back to Username.
            if (param.IsValidEmail()) userSelectBy = XUserSelectBy.Email;
            else if (param.IsValidMobileNumber()) userSelectBy = XUserSelectBy.MobileNumber;
            else if (param.IsGuid()) userSelectBy = XUserSelectBy.ID;
            else userSelectBy = XUserSelectBy.Username;

            // Check if the select type should be specified.
            if (forceUserSelectByTypeMustSpecified && userSelectBy == XUserSelectBy.NotSpecified)
                ExceptionExtensions.Throw(XException.InvalidArgs, null);

            // Return result.
            return userSelectBy;
        }
        /// <summary>
        ///     Get the Identity user select by param based on given parameters (by priority).
        /// </summary>
        /// <param name="source">The <see cref="XActionRequest"/> that contains our parameters to fetch.</param>
        /// <param name="forceNotNull">Check if the extracted parameter should be null or cannot be null.</param>
        /// <param name="excludes">The <see cref="XUserSelectBy"/> options to except, if any.</param>
        /// <returns>Our user select value.</returns>
        /// <exception cref="XException"></exception>
        public static string GetUserSelectByParam(this XActionRequest source, bool forceNotNull = true, ICollection<XUserSelectBy> excludes = null)
        {
            // Check for nulls.
            if (source.IsNull())
                ExceptionExtensions.Throw(XException.InvalidArgs, null);

            // Get properties.
            string userId = source.UserId;
            // The chain below prefers ID, then username, then email, then mobile number, taking
            // the first value that is not null or empty.
            string userName = source.UserName;
            string email = source.Email;
            string mobileNumber = source.MobileNumber;

            // Check for excepts.
            if (excludes != null)
            {
                // Nulling an excluded field makes the chain skip to the next one. For example,
                // with UserId and Email set, UserName empty and ID excluded, the result is Email.
                // A null or empty collection excludes nothing.
                if (excludes.Contains(XUserSelectBy.ID)) userId = null;
                if (excludes.Contains(XUserSelectBy.Email)) email = null;
                if (excludes.Contains(XUserSelectBy.MobileNumber)) mobileNumber = null;
                if (excludes.Contains(XUserSelectBy.Username)) userName = null;
            }

            // Get data by priority.
            string param = userId.IsNullOrEmpty()
                ? userName.IsNullOrEmpty()
                    ? email.IsNullOrEmpty()
                        ? mobileNumber.IsNullOrEmpty()
                            ? null
                            : mobileNumber
                        : email
                    : userName
                : userId;

            // Check for nulls.
            if (forceNotNull && param.IsNullOrEmpty())
                ExceptionExtensions.Throw(XException.InvalidArgs, null);

            // Return result.
            return param;
        }

    }
}
