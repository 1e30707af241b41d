<%@ Page Language="C#" Inherits="PINsafeLogin.auth.swivel.ChangePIN" %>
<!DOCTYPE html>
<html dir="<%= IsRtl ? "rtl" : "ltr" %>">
<head>
<title>Change PIN</title>
<link rel="stylesheet" href="/owa/auth/<%= GetVersionFolder() %>/themes/resources/logon.css" />
</head>
<body>
<form id="changePinForm" runat="server">
  <asp:HiddenField ID="txtRedirect" runat="server" />
  <asp:HiddenField ID="txtReason" runat="server" />
  <p id="result"><%: Result %></p>
  <p><label>Username <input type="text" name="username" value="<%: Username %>" /></label></p>
  <p><label>OTC for the current PIN <input type="password" name="oldOTC" /></label></p>
  <p><label>OTC for the new PIN <input type="password" name="newOTC" /></label></p>
  <p><label>OTC for the new PIN again <input type="password" name="newOTC2" /></label></p>
  <input type="submit" value="Change PIN" />
  <% if (CanCancel) { %><input type="submit" name="cancel" value="Cancel" /><% } %>
</form>
</body>
</html>
