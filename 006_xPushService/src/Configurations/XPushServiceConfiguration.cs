/*
 * Plain settings object for the push service: route, connection log level, retry count, reconnect
 * delay and a message-protocol switch.
 */
namespace xPushService.Configurations
{
    public class XPushServiceConfiguration
    {
        public string BaseRoute { get; set; }
        public object ConnectionLogLevel { get; set; }
        public int PushConnectionMaxRetry { get; set; }
        public bool AddSupportMessageProtocol { get; set; }
        public int PushConnectionReconnectDelay { get; set; }
    }
}
