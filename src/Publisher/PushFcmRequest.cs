/*
 * Sends a JSON message over the POST request that PushWebRequest sets up, and turns the JSON reply
 * into exceptions. SendFcmMessage sets the content type, posts the UTF-8 bytes, deserializes the
 * reply into the nested response shape and walks its per-recipient results. A replacement token or
 * an error entry in any result ends the call with an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace ZendeRio.MQ.Publisher {
    public class PushFcmRequest : PushWebRequest{

        /// <summary>
        /// The property names are lowercase with underscores so that JavaScriptSerializer can match
        /// the reply's JSON keys to them by name.
        /// </summary>
        private class FcmResponse {
            public class Result {
                public string message_id { get; set; }
                public string registration_id { get; set; }
                public string error { get; set; } 
            }

            public long multicast_id { get; set; }
            public int success { get; set; }
            public int failure { get; set; }
            public long canonical_ids { get; set; }
            public Result[] results { get; set; } 
        }

        public PushFcmRequest(Uri endpoint, int ttl, IEnumerable<string> customHeaders) : base(endpoint, ttl, customHeaders) {}

        public void SendFcmMessage(string json) {
            SetContentType("application/json");
            var payload = Encoding.UTF8.GetBytes(json);
            var jsonResponse = SendPayload(payload);
            var resp = JavaScriptDeserialize<FcmResponse>(jsonResponse);
            try { 
                // If resp or its results array is null, this loop throws NullReferenceException.
                // The catch below attaches both JSON strings to it and rethrows it.
                foreach (var result in resp.results) { 
                    if (result.registration_id != null) {
                        throw new System.ArgumentException("Registration token replacement is required") { Data = { { "json", json },  { "jsonResponse", jsonResponse } } };
                    }

                    switch (result.error) {
                        case null:
                            break;
                        // Both of these error strings map to EndpointNotValid. Every other
                        // non-null error maps to ServerError, with both JSON strings attached in
                        // Data.
                        case "NotRegistered":
                        case "InvalidRegistration":
                            throw new PushException(PushException.ErrorCodeType.EndpointNotValid, jsonResponse);
                        default:
                            throw new PushException(PushException.ErrorCodeType.ServerError, jsonResponse) { Data = { { "json", json },  { "jsonResponse", jsonResponse } } };
                    } 
                }
            } catch (System.NullReferenceException ex) { 
                ex.Data["json"] = json;
                ex.Data["jsonResponse"] = jsonResponse;
                throw;
            }
            

        }

        private static T JavaScriptDeserialize<T>(string json) {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<T>(json);
        }
    }
}
