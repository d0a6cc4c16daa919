/*
 * Store contract that the configured dataType class must implement.
 */
namespace ZendeRio.MQ
{
    public interface IWebPushData
    {
        void SavePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth);
        void RemovePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth);
    }
}
