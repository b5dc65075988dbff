/*
 * Names used when building requests: the brace-wrapped entries are the placeholders found in
 * XApiAccountEndpoint templates, and the others are plain names such as the Content-Type and
 * Origin headers.
 */
using xExceptions.Attributes;

namespace xIdentityService.Constants
{
    public enum XParam
    {
        [StringValue("Content-Type")]
        XContentType,
        /// <summary>
        /// {boundary} is wrapped in braces like the route placeholders but appears in no
        /// XApiAccountEndpoint template.
        /// </summary>
        [StringValue("{boundary}")]
        XBoundary,
        [StringValue("{userSelectByParam}")]
        XUserSelectByParam,
        [StringValue("{destUser}")]
        XDestUser,
        [StringValue("{id}")]
        XId,
        [StringValue("{ids}")]
        XIds,
        [StringValue("Origin")]
        XOrigin,
        [StringValue("{userName}")]
        XUserName,
        [StringValue("{mobileNumber}")]
        XMobileNumber,
        [StringValue("{email}")]
        XEmail,
        [StringValue("role")]
        XRole,
        [StringValue("forceRole")]
        XForceRole,
        [StringValue("IsRefreshed")]
        XIsRefreshed,
        [StringValue("file")]
        XFile,
        [StringValue("files")]
        XFiles,
        [StringValue("actionToken")]
        XActionToken,
        [StringValue("request")]
        XRequest,
        [StringValue("scope")]
        XScope
    }
}
