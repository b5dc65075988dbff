namespace xCommons.Configurations
{
    /// <summary>
    /// The program's own settings, bound from the section "AppConfiguration".
    /// </summary>
    public class XAppConfiguration
    {
        public string WelcomeMessage { get; set; }

        /// <summary>
        /// Origins that CORS allows; none means no cross-origin request is allowed.
        /// </summary>
        public string[] AllowedOrigins { get; set; } = new string[0];

        /// <summary>
        /// The X-PoweredBy value that RequireXPowered(true) expects.
        /// </summary>
        public string XPoweredValue { get; set; }
    }
}
