<%@ Page Language="C#" %>
<%@ Import Namespace="ZendeRio.MQ.Config" %>
<%@ Import Namespace="ZendeRio.MQ.Publisher" %>
<script runat="server">
    static Example.MemoryStore Store { get { return (Example.MemoryStore)ConfigReader.Data; } }

    // "sent", or the status that the push service or FCM answered with
    static string Outcome(Action send)
    {
        try {
            send();
            return "sent";
        } catch (PushException error) {
            return error.StatusCode.ToString();
        }
    }

    protected void Send_Click(object sender, EventArgs e)
    {
        var publisher = new PushPublisher();
        foreach (var subscription in Store.List())
            Result.Text += subscription.EndpointUri + ": " + Outcome(() => publisher.SendWebMessage(new Uri(subscription.EndpointUri), subscription.P256dh, subscription.Auth, Message.Text)) + "\n";
    }

    protected void SendFcm_Click(object sender, EventArgs e)
    {
        var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { to = Token.Text, data = new { message = Message.Text } });
        foreach (var host in ConfigReader.Config.Hosts.GetHosts())
            Result.Text += Token.Text + ": " + Outcome(() => new PushPublisher().SendFcmMessage(new Uri(host.AbsoluteUrl), json)) + "\n";
    }

    protected override void OnPreRender(EventArgs e)
    {
        Subscriptions.DataSource = Store.List();
        Subscriptions.DataBind();
        base.OnPreRender(e);
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>Web Push</title>
    <script>function subscribed(subscription) { document.getElementById("state").textContent = subscription ? "Subscribed: " + subscription.endpoint : "Not subscribed"; }</script>
</head>
<body>
    <form runat="server">
        <push:WebPushControl runat="server" AutoSubscribe="true" CallbackFunc="subscribed" />
        <p id="state"></p>
        <h2>Subscriptions</h2>
        <ul><asp:Repeater ID="Subscriptions" runat="server"><ItemTemplate><li><%# HttpUtility.HtmlEncode(Eval("EndpointUri")) %></li></ItemTemplate></asp:Repeater></ul>
        <p>Message <asp:TextBox ID="Message" runat="server" Text="Hello" /> <asp:Button ID="Send" runat="server" Text="Send" OnClick="Send_Click" /></p>
        <p>FCM token <asp:TextBox ID="Token" runat="server" /> <asp:Button ID="SendFcm" runat="server" Text="Send FCM" OnClick="SendFcm_Click" /></p>
        <pre><asp:Literal ID="Result" runat="server" Mode="Encode" /></pre>
    </form>
</body>
</html>
