/*
 * The site's store, named by dataType in Web.config: keeps each endpoint with its keys in memory,
 * safe for concurrent requests, and lists them for the pages.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZendeRio.MQ;

namespace Example
{
    public class MemoryStore : IWebPushData
    {
        public class Subscription
        {
            public string EndpointUri { get; set; }
            public byte[] P256dh { get; set; }
            public byte[] Auth { get; set; }
        }

        private readonly ConcurrentDictionary<string, Subscription> _subscriptions = new ConcurrentDictionary<string, Subscription>();

        public void SavePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth)
        {
            _subscriptions[endpointUri] = new Subscription { EndpointUri = endpointUri, P256dh = p256dh, Auth = auth };
        }

        public void RemovePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth)
        {
            Subscription removed;
            _subscriptions.TryRemove(endpointUri, out removed);
        }

        public ICollection<Subscription> List()
        {
            return _subscriptions.Values;
        }
    }
}
