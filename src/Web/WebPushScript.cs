/*
 * Produces the client-side parts of the push control: an embedded JavaScript resource, and one
 * line that builds a PushSubscriber object. When the page has a visible form, both are registered
 * with ClientScriptManager under a single key. Otherwise they are added as script elements among
 * the control's own children. Both register methods return early once that key is taken, so the
 * first registered block is the one used for the page.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ZendeRio.MQ.Config;

[assembly: WebResource("ZendeRio.MQ.Script.js", "text/javascript")]

namespace ZendeRio.MQ.Web
{
    internal class WebPushScript
    {
        internal const string ClientScriptServerId = "_pushSubscriber";
        /// <summary>
        /// Placeholder 0 is the variable name. The seven constructor arguments are the service
        /// worker URL, the subscriber URL, the callback, the client ids of the endpoint, p256dh and
        /// auth fields, and the autoSubscribe flag.
        /// </summary>
        private const string ScriptCtorArgs7 = "var {0} = new PushSubscriber({1}, {2}, {3}, {4}, {5}, {6}, {7});";


        private HiddenFieldEx _endpoint;
        private HiddenFieldEx _p256dh;
        private HiddenFieldEx _auth;

        /// <summary>
        /// Each field is created on first use with a short fixed ID. Its UniqueID and ClientID
        /// depend on the parent it is added to.
        /// </summary>
        public HiddenFieldEx Endpoint { get { return _endpoint ?? (_endpoint = new HiddenFieldEx { ID = "E" }); } }

        public HiddenFieldEx P256dh { get { return _p256dh ?? (_p256dh = new HiddenFieldEx { ID = "P" }); } }

        public HiddenFieldEx Auth { get { return _auth ?? (_auth = new HiddenFieldEx { ID = "A" }); } }

        public void RegisterScriptInclude(Control ctrl)
        {
            if (ctrl.Page.ClientScript.IsClientScriptIncludeRegistered(typeof(WebPushScript), ClientScriptServerId)) return;

            var scriptUrl = ctrl.Page.ClientScript.GetWebResourceUrl(typeof(WebPushScript), "ZendeRio.MQ.Script.js");
            
            RegisterScript(ctrl, scriptUrl, null);
        }

        public void RegisterFormControls(Control ctrl)
        {
            ctrl.Controls.Add(Endpoint);
            ctrl.Controls.Add(P256dh);
            ctrl.Controls.Add(Auth);

            //restore form declared controls POST values after cross-page post
            var request = ctrl.Page.Request ?? HttpContext.Current.Request;
            if (request != null)
            {
                Endpoint.Value = request.Form[Endpoint.UniqueID];
                P256dh.Value = request.Form[P256dh.UniqueID];
                Auth.Value = request.Form[Auth.UniqueID];
            }
        }

        public void RegisterAsyncClientScript(WebPushControl ctrl)
        {
            if (ctrl.Page.ClientScript.IsClientScriptBlockRegistered(typeof(WebPushScript), ClientScriptServerId))
                return;

            // Async mode passes the subscriber URL and null field ids. Form mode passes the field
            // client ids and a null subscriber URL.
            var clientScript = GenerateClientScript(ctrl.ScriptVariableName, ConfigReader.Config.ServiceWorkerUrl, ConfigReader.Config.SubscriberUrl, ctrl.CallbackFunc, null, null, null, ctrl.AutoSubscribe);

            RegisterScript(ctrl, null, clientScript);
        }

        public void RegisterFormClientScript(WebPushControl ctrl)
        {
            if (ctrl.Page.ClientScript.IsClientScriptBlockRegistered(typeof(WebPushScript), ClientScriptServerId))
                return;

            var clientScript = GenerateClientScript(ctrl.ScriptVariableName, ConfigReader.Config.ServiceWorkerUrl, null, ctrl.CallbackFunc, Endpoint.ClientID, P256dh.ClientID, Auth.ClientID, ctrl.AutoSubscribe);

            RegisterScript(ctrl, null, clientScript);

        }

        private static void RegisterScript(Control ctrl, string scriptUrl, string scriptClient)
        {
            // Without a visible form nothing is registered with ClientScriptManager, so the
            // early-return checks never match and each call adds its own script element.
            if (ctrl.Page.Form != null && ctrl.Page.Form.Visible) {
                if (scriptUrl == null)
                    ctrl.Page.ClientScript.RegisterClientScriptBlock(typeof(WebPushScript), ClientScriptServerId, scriptClient, true);
                else
                    ctrl.Page.ClientScript.RegisterClientScriptInclude(typeof(WebPushScript), ClientScriptServerId, scriptUrl);
            } else {
                var script = new HtmlGenericControl("script");
                script.Attributes.Add("type", "text/javascript");
                if (scriptUrl == null) {
                    script.InnerHtml = scriptClient;
                }else {
                    script.Attributes.Add("src", scriptUrl);
                }
                ctrl.Controls.Add(script);
            }
        }
        
        private static string GenerateClientScript(string scriptVariableName, string serviceWorkerUri, string subscriberUri, string callbackFunc, string endpointId, string p256dhId, string authId, bool autoSubscribe)
        {
            // Each non-null string except the callback is wrapped in double quotes, and null
            // becomes the literal null. callbackFunc is inserted bare. For example, name s, worker
            // sw.js, no subscriber, callback f, no ids and autoSubscribe true give: var s = new
            // PushSubscriber("sw.js", null, f, null, null, null, true);
            return string.Format(ScriptCtorArgs7, scriptVariableName, serviceWorkerUri == null ? "null": '"'+serviceWorkerUri+'"', subscriberUri == null ? "null" : '"' + subscriberUri + '"', callbackFunc == null ? "null" : callbackFunc, endpointId == null ? "null" : '"' + endpointId + '"', p256dhId == null ? "null" : '"' + p256dhId + '"', authId == null ? "null" : '"' + authId + '"', autoSubscribe ? "true" : "false");
        }
    }
}
