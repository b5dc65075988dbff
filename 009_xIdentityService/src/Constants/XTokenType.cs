namespace xIdentityService.Constants
{
    /// <summary>
    ///     This element specifies the type of token a client should request. 
    ///     Possible values are only Reference and Jwt.
    /// </summary>
    public enum XTokenType
    {
        /// <summary>
        /// As the first member, Jwt is the value TokenType gets when the setting is absent.
        /// </summary>
        Jwt,
        Reference
    }
}
