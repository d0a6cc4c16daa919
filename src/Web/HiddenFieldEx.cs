/*
 * Renders a plain hidden input named by the control's UniqueID and with its ClientID as id, so a
 * posted value can be read back from Request.Form by UniqueID.
 */
using System;
using System.Web;
using System.Web.UI;

namespace ZendeRio.MQ.Web
{
    [AspNetHostingPermission(System.Security.Permissions.SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class HiddenFieldEx : Control
    {
        public string Value { get; set; }

        protected override void CreateChildControls()
        {
            // Makes sure an ID exists, so that Render writes the id attribute from ClientID.
            EnsureID();
            base.CreateChildControls();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var uniqueId = UniqueID;

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");

            if (uniqueId != null)
                writer.AddAttribute(HtmlTextWriterAttribute.Name, uniqueId);

            if (ID != null)
                writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);

            // A null or empty Value writes no value attribute at all.
            if (!string.IsNullOrEmpty(Value))
                writer.AddAttribute(HtmlTextWriterAttribute.Value, Value);

            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            base.Render(writer);
        }
    }
}
