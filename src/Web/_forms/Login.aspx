<%@ Page Language="C#" Inherits="Web._forms.Login" %>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
<form id="form1" runat="server">
  <asp:HiddenField ID="hfRedirectUrl" runat="server" />
  <table>
    <tr>
      <td><asp:Label ID="lblUsername" runat="server" AssociatedControlID="txtUsername" Text="Username" /></td>
      <td><asp:TextBox ID="txtUsername" runat="server" /></td>
    </tr>
    <tr>
      <td><asp:Label ID="lblPassword" runat="server" AssociatedControlID="txtPassword" Text="Password" /></td>
      <td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td>
    </tr>
    <tr id="imgRow" runat="server">
      <td runat="server"></td>
      <td runat="server"><img id="imgTuring" alt="" /></td>
    </tr>
    <tr id="otcRow" runat="server">
      <td runat="server"><asp:Label ID="lblOTC" runat="server" AssociatedControlID="txtOTC" Text="One-time code" /></td>
      <td runat="server"><asp:TextBox ID="txtOTC" runat="server" /> <asp:Button ID="btnLogin" runat="server" Text="Sign in" OnClick="btnLogin_Click" /></td>
    </tr>
  </table>
  <asp:Button ID="btnLogin2" runat="server" Text="Next" />
  <p><asp:Label ID="lblResult" runat="server" /></p>
</form>
</body>
</html>
