<%@ Page Language="C#" Inherits="DrameTec.alriLia" %>
<%@ Import Namespace="System.Linq" %>
<%@ Register TagPrefix="ob" Namespace="DrameTec" Assembly="OboutStandIn" %>
<script runat="server">
    // Example (README): a page on 018's AJAX page base: Greet(name, times) called back from the client, and a
    // panel that the callback Refresh(text) renders again.
    public string Greet(string name, int times)
    {
        return string.Join(" ", Enumerable.Repeat("Hello " + name + "!", times));
    }

    public void Refresh(string text)
    {
        message.Text = text;
        UpdatePanel("panel");
    }
</script>
<html>
<head runat="server"><title>AJAX page</title></head>
<body>
<form runat="server">
<ob:CallbackPanel id="panel" runat="server"><asp:Label id="message" runat="server" Text="initial" /></ob:CallbackPanel>
<input type="button" value="Greet" onclick="ob_post.AddParam('name', 'you'); ob_post.AddParam('times', 2); ob_post.post(null, 'Greet', function (r) { alert(r); });" />
<input type="button" value="Refresh" onclick="ob_post.AddParam('text', new Date().toString()); ob_post.post(null, 'Refresh');" />
</form>
</body>
</html>
