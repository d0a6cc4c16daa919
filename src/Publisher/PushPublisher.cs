/*
 * Sends push messages to endpoints and keeps a list of extra header lines for each endpoint host.
 * The constructor fills that list from the configured hosts. AddHeader, RemoveHeader and
 * GetHeaders edit and read it by Uri.Host, so all endpoints on one host share a single list. The
 * send methods build a PushFcmRequest or a PushWebRequest with the configured TTL and that host's
 * headers. A web send that fails with EndpointNotValid also removes the stored endpoint.
 */
using System;
using System.Collections.Generic;
using ZendeRio.MQ.Config;

namespace ZendeRio.MQ.Publisher {
    public class PushPublisher {
        private readonly int _ttl;
        //Headers should be unique or request will fail ("Multiple authentication headers are not valid."), hence we storing in dictionary
        private Dictionary<string, List<string>> AdditionalHeaders { get; set; }

        public PushPublisher() {
            _ttl = ConfigReader.Config.Ttl;
            AdditionalHeaders = new Dictionary<string, List<string>>();
            foreach (var endpoint in ConfigReader.Config.Hosts.GetHosts()) {
                foreach (var header in endpoint.Headers.GetHeaders()) {
                    // Configured headers skip AddHeader's checks, so a relative AbsoluteUrl makes
                    // the Uri constructor here throw.
                    AddHeaderI(new Uri(endpoint.AbsoluteUrl, UriKind.Absolute), header.Name);
                }
            }
        }

        public void AddHeader(Uri endpoint, string headerName) {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            if (!endpoint.IsAbsoluteUri) throw new ArgumentException("Absolute uri required for header filter", "endpoint");
            if (string.IsNullOrEmpty(headerName)) throw new ArgumentNullException("headerName");
            
            AddHeaderI(endpoint, headerName);
        }

        private void AddHeaderI(Uri endpoint, string headerName)
        {
            List<string> list;
            // The key is the host only, so endpoints that differ just in path or port share one
            // list. A repeated header name is appended a second time.
            if (!AdditionalHeaders.TryGetValue(endpoint.Host, out list)) {
                list = new List<string>();
                AdditionalHeaders.Add(endpoint.Host, list);
            }
            list.Add(headerName);
            AdditionalHeaders[endpoint.Host] = list;
        }

        public bool RemoveHeader(Uri endpoint, string headerName = null) {
            if (endpoint == null) throw new ArgumentNullException("endpoint"); 

            var removed = false;
            // A null name drops the host's whole list. Otherwise one matching entry is removed,
            // and the host key goes too once its list is empty.
            if (headerName == null) {
                removed = AdditionalHeaders.Remove(endpoint.Host);
            } else { //delete specific header provided by filter
                
                List<string> list;
                if (AdditionalHeaders.TryGetValue(endpoint.Host, out list)) {
                    removed = list.Remove(headerName);
                    if (removed && list.Count == 0) {
                        AdditionalHeaders.Remove(endpoint.Host);
                    }
                }
            }

            return removed;
        }

        public IEnumerable<string> GetHeaders(Uri endpoint) {
            if (endpoint == null) throw new ArgumentNullException("endpoint");

            List<string> headers;
            if (AdditionalHeaders.TryGetValue(endpoint.Host, out headers)) {
                foreach (var header in headers) {
                    // This is a lazy iterator: the null check above runs only when enumeration
                    // starts, and the list is read at that moment.
                    yield return header;
                }
            }
        }

        public void SendFcmMessage(Uri endpoint, string json) {
            var request = new PushFcmRequest(endpoint, _ttl, GetHeaders(endpoint));
            request.SendFcmMessage(json);
        }

        public void SendWebMessage(Uri endpoint, byte[] p256dh, byte[] auth, string payload) {
            try {
                var request = new PushWebRequest(endpoint, _ttl, GetHeaders(endpoint));
                request.SendMessage(p256dh, auth, payload);
            } catch (PushException ex) {
        
                // With no data store there is no endpoint to remove, so the exception passes on
                // unchanged.
                if (ConfigReader.Data == null) throw; 

                switch (ex.StatusCode) {
                    case PushException.ErrorCodeType.EndpointNotValid:
                        ConfigReader.Data.RemovePushEndpoint(endpoint.ToString(), p256dh, auth);
                        throw;
                    default:
                        throw; 
                }
            }
        }
    }
}
