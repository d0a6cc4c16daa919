/*
 * Tests the config reader, PushHandler and WebPushControl. Handler tests run in-process on an
 * HttpContext built from a Request and check the shared TestStore; control tests render PushPage
 * in the hosted Site and read back the HTML, script and postback values.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Xunit;
using ZendeRio.MQ.Config;
using ZendeRio.MQ.Web;

namespace ZendeRio.MQ.Tests
{
    /// <summary>
    /// The page that the hosted site serves as push.aspx: a form holding WebPushControl in the mode
    /// that the query names, followed by the subscription that the control holds.
    /// </summary>
    public class PushPage : Page
    {
        /// <summary>
        /// These settings appear in the rendered constructor as the variable push, the callback
        /// onPush and the final true.
        /// </summary>
        private readonly WebPushControl _push = new WebPushControl { AutoSubscribe = true, CallbackFunc = "onPush", ScriptVariableName = "push" };

        protected override void OnPreInit(EventArgs e)
        {
            // Parsed by enum name, so a missing or unknown mode fails the request.
            _push.ScriptRender = (WebPushControl.RenderType)Enum.Parse(typeof(WebPushControl.RenderType), Request.QueryString["mode"]);
            // Inside a server form so the hidden inputs post back; added in PreInit so the control
            // exists before postback data loads.
            var form = new HtmlForm();
            Controls.Add(form);
            form.Controls.Add(_push);
            base.OnPreInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            // Shows what the control read from a postback.
            writer.Write("[{0}|{1}|{2}]", _push.Endpoint, _push.P256dh, _push.Auth);
        }
    }

    public class WebTests
    {
        /// <summary>
        /// Copied and hosted once, on first use.
        /// </summary>
        static readonly Lazy<Site> Site = new Lazy<Site>(Tests.Site.Start);
        /// <summary>
        /// The store writes "AQID" and "BAU=" back as the same strings.
        /// </summary>
        const string Subscription = "{\"endpointUri\":\"http://127.0.0.1/push/7\",\"p256dh\":\"AQID\",\"auth\":\"BAU=\"}";

        [Fact]
        public void Config_ReadsTheWebPushSectionAndCreatesTheConfiguredStore()
        {
            var config = ConfigReader.Config;

            Assert.Equal("sw.js", config.ServiceWorkerUrl);
            Assert.Equal("subscribe.ashx", config.SubscriberUrl);
            Assert.Equal(60, config.Ttl);
            Assert.Equal("Authorization: key=test", config.Hosts.Get("http://127.0.0.1/").Headers.Get("Authorization: key=test").Name);
            Assert.IsType<TestStore>(ConfigReader.Data);
        }

        [Fact]
        public void PushHandler_WithoutTheWebPushSection_SaysThatNoStoreIsDefined()
        {
            // This domain reads none.config instead of the test config, so the handler must throw
            // before touching the null context.
            var domain = AppDomain.CreateDomain("NoConfig", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = "none.config" });
            try
            {
                Assert.Throws<InvalidOperationException>(() => domain.DoCallBack(() => new PushHandler().ProcessRequest(null)));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Theory]
        [InlineData("PUT", "save")]
        [InlineData("DELETE", "remove")]
        public void PushHandler_HandsTheSubscriptionToTheStore(string method, string call)
        {
            var store = (TestStore)ConfigReader.Data;
            store.Calls.Clear();
            var context = new HttpContext(new Request(method, "subscribe.ashx", "", Subscription, new StringWriter()));

            new PushHandler().ProcessRequest(context);

            Assert.Equal(new[] { call + " http://127.0.0.1/push/7 AQID BAU=" }, store.Calls);
            Assert.Equal(204, context.Response.StatusCode);
        }

        [Fact]
        public void PushHandler_RefusesAnEmptyBody()
        {
            var context = new HttpContext(new Request("PUT", "subscribe.ashx", "", "", new StringWriter()));
            // An empty body holds no subscription to read.
            Assert.Throws<ArgumentNullException>(() => new PushHandler().ProcessRequest(context));
        }

        [Fact]
        public void WebPushControl_Async_IncludesTheEmbeddedScriptAndWritesTheSubscriber()
        {
            var html = Site.Value.Process("GET", "push.aspx", "mode=Async", null);

            Assert.Contains("var push = new PushSubscriber(\"sw.js\", \"subscribe.ashx\", onPush, null, null, null, true);", html);
            Assert.DoesNotContain("type=\"hidden\" name=\"E\"", html);
            // The src is HTML-encoded, so &amp; is decoded before the query is requested.
            var include = Regex.Match(html, "<script src=\"/WebResource.axd\\?([^\"]+)\"").Groups[1].Value;
            Assert.Contains("function PushSubscriber(", Site.Value.Process("GET", "WebResource.axd", HttpUtility.HtmlDecode(include), null));
        }

        [Fact]
        public void WebPushControl_Form_WritesHiddenInputsThatThePostbackBringsBack()
        {
            var html = Site.Value.Process("GET", "push.aspx", "mode=Form", null);

            // Form mode passes no subscriber URL but the ids of the three hidden fields.
            Assert.Contains("var push = new PushSubscriber(\"sw.js\", null, onPush, \"E\", \"P\", \"A\", true);", html);
            Assert.Contains("<input type=\"hidden\" name=\"E\" id=\"E\" /><input type=\"hidden\" name=\"P\" id=\"P\" /><input type=\"hidden\" name=\"A\" id=\"A\" />", html);
            var postback = Site.Value.Process("POST", "push.aspx", "mode=Form", "E=http%3A%2F%2F127.0.0.1%2Fpush%2F7&P=AQID&A=BAU%3D");
            Assert.Contains("[http://127.0.0.1/push/7|AQID|BAU=]", postback);
        }
    }
}
