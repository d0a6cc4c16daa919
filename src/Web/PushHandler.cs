/*
 * Handles JSON requests that store or remove a push subscription in ConfigReader.Data. The body
 * carries the endpoint URI and the p256dh and auth keys in base64, which are decoded only when
 * present. PUT saves, DELETE removes, and any other method changes nothing. Every request that
 * gets this far is answered with 204.
 */
using ZendeRio.MQ.Config;
using System;
using System.Web;
using System.Web.SessionState;

namespace ZendeRio.MQ.Web
{
    public class PushHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            if (ConfigReader.Data == null) throw new InvalidOperationException("ConfigReader.Data undefined");

            var httpMethod = context.Request.HttpMethod;
            var payload = Utils.JavaScriptDeserialize<EndpointPayload>(context.Request.InputStream);
            // An empty body deserializes to null and is rejected here. Malformed base64 below
            // throws FormatException.
            if (payload == null) throw new ArgumentNullException("Empty body");

            byte[] p256dh = null;
            byte[] auth = null;
            if (!string.IsNullOrEmpty(payload.p256dh)) 
                p256dh = Convert.FromBase64String(payload.p256dh);

            if (!string.IsNullOrEmpty(payload.auth))
                auth = Convert.FromBase64String(payload.auth);

            switch (httpMethod) {
                case "PUT":
                    ConfigReader.Data.SavePushEndpoint(payload.endpointUri, p256dh, auth);
                    break;
                case "DELETE":
                    ConfigReader.Data.RemovePushEndpoint(payload.endpointUri, p256dh, auth);
                    break;
            }

            context.Response.StatusCode = 204; 
        }

        class EndpointPayload {

            public string endpointUri;
            public string p256dh;
            public string auth;
        }
    }
}
