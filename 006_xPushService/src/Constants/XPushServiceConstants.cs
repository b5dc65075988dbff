/*
 * Holds string constants grouped in nested types, here a configuration node name for the push
 * service.
 */
namespace xPushService.Constants
{
    public class XPushServiceConstants
    {
       

        public XPushServiceConstants()
        {
        }
        public struct XConfigurationNodes
        {
            public const string XPushServiceConfiguration = "PushServiceConfiguration";
        }
    }
}
