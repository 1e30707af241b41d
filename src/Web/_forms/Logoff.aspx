<%@ Page Language="C#" Inherits="Web._forms.Logoff" %>
<!DOCTYPE html>
<html>
<head><title>Signed out</title></head>
<body>
<form id="form1" runat="server"><p>You are signed out.</p></form>
</body>
</html>
