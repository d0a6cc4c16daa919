/*
 * Maps the WebPush configuration section: the service worker and subscriber addresses, a ttl, the
 * dataType name of the store class, and a list of hosts, each identified by its url and carrying
 * named headers. While the configuration system parses the XML, the two collection classes create
 * their element objects and give each one a key, which Get then uses for lookup. GetHosts and
 * GetHeaders cast each element and yield it lazily as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace ZendeRio.MQ.Config
{
    public class HeaderItem : ConfigurationElement
    {
        /// <summary>
        /// The header element's XML attribute name, which also serves as its key in the collection.
        /// </summary>
        private const string HEADER_NAME = "name";

        [ConfigurationProperty(HEADER_NAME, IsRequired = true)]
        public string Name
        {
            get { return (string)this[HEADER_NAME]; }
            set { this[HEADER_NAME] = value; }
        }
    }

    public class HeadersCollection : ConfigurationElementCollection
    {
        public IEnumerable<HeaderItem> GetHeaders()
        {
            foreach (HeaderItem item in this)
                yield return item;
        }
        /// <summary>
        /// Returns null when no header has that name. A null or empty name throws before any lookup
        /// is made.
        /// </summary>
        public HeaderItem Get(string name)
        {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            return (HeaderItem)base.BaseGet(name);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HeaderItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((HeaderItem)element).Name;
        }
    }

    public class HostItem : ConfigurationElement
    {
        private const string ABSOLUTE_URL = "url";
        private const string HEADERS = "headers";

        [ConfigurationProperty(ABSOLUTE_URL, IsRequired = true)]
        public string AbsoluteUrl
        {
            get { return (string)this[ABSOLUTE_URL]; }
            set { this[ABSOLUTE_URL] = value; }
        }

        /// <summary>
        /// Header entries are written as "add" elements inside the host's headers element.
        /// </summary>
        [ConfigurationCollection(typeof(HeadersCollection), AddItemName = "add")]
        [ConfigurationProperty(HEADERS, IsDefaultCollection = false, IsRequired = false)]
        public HeadersCollection Headers
        {
            get { return (HeadersCollection)this[HEADERS]; }
            set { this[HEADERS] = value; }
        }
    }

    public class HostsCollection : ConfigurationElementCollection
    {
        public IEnumerable<HostItem> GetHosts()
        {
            foreach (HostItem item in this)
                yield return item;
        }
        /// <summary>
        /// The key is the host's full url string, so a lookup needs that exact value rather than
        /// just a host name. An unknown key gives null.
        /// </summary>
        public HostItem Get(string hostName)
        {
            if (String.IsNullOrEmpty(hostName))
                throw new ArgumentNullException("hostName");

            return (HostItem)base.BaseGet(hostName);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HostItem();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Hosts are keyed by their url attribute, which is required, so every host element has
            // a key.
            return ((HostItem)element).AbsoluteUrl;
        }
    }

    public class WebPushSection : ConfigurationSection
    {
        private const string TTL = "ttl";
        private const string SERVICE_WORKER_URL = "serviceWorkerUrl";
        private const string SUBSCRIBER_URL = "subscriberUrl";
        private const string HOSTS = "hosts";
        private const string DATA_TYPE = "dataType";

        /// <summary>
        /// The section name that ConfigReader passes to GetSection.
        /// </summary>
        public const string Name = "WebPush";

        [ConfigurationProperty(SERVICE_WORKER_URL, IsRequired = false)]
        public string ServiceWorkerUrl
        {
            get { return (string)this[SERVICE_WORKER_URL]; }
            set { this[SERVICE_WORKER_URL] = value; }
        }
        [ConfigurationProperty(SUBSCRIBER_URL, IsRequired = false)]
        public string SubscriberUrl
        {
            get { return (string)this[SUBSCRIBER_URL]; }
            set { this[SUBSCRIBER_URL] = value; }
        }

        /// <summary>
        /// Used when the ttl attribute is missing.
        /// </summary>
        [ConfigurationProperty(TTL, IsRequired = false, DefaultValue = 1000)]
        public int Ttl
        {
            get { return (int)this[TTL]; }
            set { this[TTL] = value; }
        }

        /// <summary>
        /// If the attribute is left out, this stays null and ConfigReader.Data creates no store.
        /// </summary>
        [ConfigurationProperty(DATA_TYPE, IsRequired = false, DefaultValue = null)]
        public string DataType
        {
            get { return (string)this[DATA_TYPE]; }
            set { this[DATA_TYPE] = value; }
        }

        /// <summary>
        /// Each host is written as a "host" element inside the "hosts" element.
        /// </summary>
        [ConfigurationCollection(typeof(HostsCollection), AddItemName = "host")]
        [ConfigurationProperty(HOSTS, IsDefaultCollection = false, IsRequired = false)]
        public HostsCollection Hosts
        {
            get { return (HostsCollection)this[HOSTS]; }
            set { this[HOSTS] = value; }
        }
    }
}
