/*
 * Wraps one HttpWebRequest that is POSTed once to a push endpoint. The constructor sets the
 * method, the TTL and the custom headers. SendMessage encrypts a string for a subscriber's p256dh
 * and auth keys and sends it with the matching headers, while subclasses call SetContentType and
 * SendPayload themselves. RetrieveResponse turns the HTTP result into a string or an exception.
 */
using ZendeRio.MQ.Publisher.Encryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace ZendeRio.MQ.Publisher
{
    public class PushWebRequest
    {
        private readonly HttpWebRequest _request;

        public PushWebRequest(Uri endpoint, int ttl, IEnumerable<string> customHeaders) {
            if (endpoint == null) throw new ArgumentNullException("endpoint");
            
            _request = (HttpWebRequest)WebRequest.Create(endpoint);
            _request.Method = "POST";
            _request.Headers.Add("TTL", ttl.ToString());
            if (customHeaders != null) {
                foreach (var header in customHeaders) {
                    // Each entry must be a whole "Name: value" line, because
                    // WebHeaderCollection.Add(string) splits it at the colon.
                    _request.Headers.Add(header);
                }
            }
        }
        
        public void SendMessage(byte[] p256dh, byte[] auth, string payload)
        {
            if (p256dh == null || p256dh.Length == 0) throw new ArgumentException("p256dh");
            if (auth == null || auth.Length == 0) throw new ArgumentException("auth");

            var messageAsBytes = Encoding.UTF8.GetBytes(payload);


            var encoding = Encryptor.Encrypt(p256dh, auth, messageAsBytes);
            SetContentType("application/octet-stream");
            // These are the aesgcm headers: the result's public key goes in Crypto-Key and its
            // salt in Encryption, both under keyid p256dh.
            _request.Headers.Add("Content-Encoding", "aesgcm");
            _request.Headers.Add("Crypto-Key", "keyid=p256dh;dh=" + encoding.Base64EncodePublicKey());
            _request.Headers.Add("Encryption", "keyid=p256dh;salt=" + encoding.Base64EncodeSalt());

            SendPayload(encoding.Payload);
        }

        protected void SetContentType(string contentType)
        {
            _request.ContentType = contentType;
        }

        protected string SendPayload(byte[] payload)
        {
            // An empty payload sends no body and sets no Content-Length, but the response is still
            // read.
            if (payload.Length != 0)
            {
                _request.ContentLength = payload.Length;
                using (var stream = _request.GetRequestStream())
                    stream.Write(payload, 0, payload.Length);
            }

            return RetrieveResponse();
        }


        private string RetrieveResponse()
        {
            try {
                using (var response = (HttpWebResponse)_request.GetResponse()) {
                    switch (response.StatusCode) {
                        // A 200 returns the body, which the FCM path parses, and a 201 or 202
                        // returns an empty string. Any other success code reads the body and
                        // throws InvalidOperationException with that body in Data.
                        case HttpStatusCode.OK:
                            using (var reader = new StreamReader(response.GetResponseStream())) {
                                return reader.ReadToEnd();
                            }

                        case HttpStatusCode.Created:
                        case HttpStatusCode.Accepted:
                            return String.Empty;
                    }

                    string responseString;
                    using (var reader = new StreamReader(response.GetResponseStream())) {
                        responseString = reader.ReadToEnd();
                    }

                    throw new InvalidOperationException(String.Format("Unknown status code: {0}", response.StatusCode)) { Data = { { "response", responseString } } };

                }
            } catch (WebException ex) {
                // A failure with no response, such as a connection error, passes on as a
                // WebException. An HTTP error status becomes a PushException that carries its
                // status code and description.
                if (ex.Response == null) throw;
                throw new PushException(ex, ((HttpWebResponse)ex.Response));
            }
        }
    }
}
