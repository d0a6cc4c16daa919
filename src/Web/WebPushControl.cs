/*
 * Server control that puts the push subscriber script on a page and hands the markup work to a
 * WebPushScript instance. In Form mode, OnInit adds three hidden fields for endpoint, p256dh and
 * auth, which the matching properties expose. In Async mode those fields are never added.
 * OnPreRender registers the script include first and then the constructor script for the chosen
 * mode.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using ZendeRio.MQ.Config;

namespace ZendeRio.MQ.Web
{
    [ValidationProperty("Endpoint")]
    [SupportsEventValidation]
    [AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(System.Security.Permissions.SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class WebPushControl : Control
    {
        private WebPushScript _script = new WebPushScript();
        private string _scriptVariableName = "_pushSubscriber";

        public enum RenderType
        {
              Async = 0
            , Form  = 1
        }

        /// <summary>
        /// Endpoint, P256dh and Auth read straight through to the hidden fields, so they keep
        /// values in Async mode even though nothing renders those fields.
        /// </summary>
        internal WebPushScript Script { get { return _script; } set { _script = value; } }
        
        public string Endpoint
        {
            get { return Script.Endpoint.Value; }
            set { Script.Endpoint.Value = value; }
        }

        public string P256dh
        {
            get { return Script.P256dh.Value; }
            set { Script.P256dh.Value = value; }
        }

        public string Auth
        {
            get { return Script.Auth.Value; }
            set { Script.Auth.Value = value; }
        }

        [DefaultValue(RenderType.Async)]
        public RenderType ScriptRender
        {
            get;
            set;
        }

        [DefaultValue(false)]
        public bool AutoSubscribe
        {
            get;
            set;
        }

        [DefaultValue("_pushSubscriber")]
        public string ScriptVariableName
        {
            get { return _scriptVariableName; }
            // A null or empty name falls back to _pushSubscriber, so the generated script always
            // declares a variable.
            set { _scriptVariableName = string.IsNullOrEmpty(value) ? "_pushSubscriber" : value;  }
        }

        public string CallbackFunc
        {
            get;
            set;
        }
        
        protected override void OnInit(EventArgs e)
        {
            // The fields are added in OnInit so that RegisterFormControls can fill them from
            // Request.Form on this same request.
            if (ScriptRender == RenderType.Form)
                Script.RegisterFormControls(this);

            base.OnInit(e);
        }

      
        protected override void OnPreRender(EventArgs e)
        {
            Script.RegisterScriptInclude(Page);

            switch (ScriptRender) {
                case RenderType.Async:
                    Script.RegisterAsyncClientScript(this);
                    break;
                case RenderType.Form:
                    Script.RegisterFormClientScript(this); //registeration occur on every request
                    break;
            }

            base.OnPreRender(e);
        }
    }
}
