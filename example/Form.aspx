<%@ Page Language="C#" %>
<%@ Import Namespace="ZendeRio.MQ.Config" %>
<script runat="server">
    protected void Save_Click(object sender, EventArgs e)
    {
        if (!String.IsNullOrEmpty(Push.Endpoint))
            ConfigReader.Data.SavePushEndpoint(Push.Endpoint, Convert.FromBase64String(Push.P256dh), Convert.FromBase64String(Push.Auth));
    }

    protected override void OnPreRender(EventArgs e)
    {
        Subscriptions.DataSource = ((Example.MemoryStore)ConfigReader.Data).List();
        Subscriptions.DataBind();
        base.OnPreRender(e);
    }
</script>
<!DOCTYPE html>
<html>
<head><title>Web Push: form</title></head>
<body>
    <form runat="server">
        <push:WebPushControl ID="Push" runat="server" ScriptRender="Form" AutoSubscribe="true" />
        <asp:Button ID="Save" runat="server" Text="Save subscription" OnClick="Save_Click" />
        <h2>Subscriptions</h2>
        <ul><asp:Repeater ID="Subscriptions" runat="server"><ItemTemplate><li><%# HttpUtility.HtmlEncode(Eval("EndpointUri")) %></li></ItemTemplate></asp:Repeater></ul>
    </form>
</body>
</html>
