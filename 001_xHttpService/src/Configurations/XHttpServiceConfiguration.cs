/*
 * Settings for the HTTP service: an SSL-check switch and a default client timeout.
 */
namespace xHttpService.Configurations
{
    #region Using Directives


    #endregion

    public class XHttpServiceConfiguration
    {

        public bool DisableSSLCheck { get; set; }

        public int DefaultClientTimeout { get; set; } = 360;

    }
}
