<%@ Page Language="C#" Inherits="PINsafeLogin.auth.SwivelLogon" %>
<!DOCTYPE html>
<html>
<head><title>Sign in</title></head>
<body>
<form id="HtmlForm" runat="server">
  <p id="info"><%: Info %></p>
  <p id="result"><%: Result %></p>
  <div style="display:none">
    <input type="text" id="OTC" runat="server" />
    <input type="text" id="Username" runat="server" />
    <input type="text" id="SessionId" runat="server" />
    <input type="text" id="AuthState" runat="server" />
    <input type="text" id="OwaState" runat="server" />
  </div>
</form>
<script>
// Waits for the push answer, then posts the form back with the answer in AuthState and the
// session id as the code.
(function () {
    var sessionId = document.getElementById('SessionId').value;
    if (!sessionId || document.getElementById('AuthState').value) return;
    function post(state) {
        document.getElementById('AuthState').value = state;
        document.getElementById('OTC').value = sessionId;
        document.getElementById('HtmlForm').submit();
    }
    function poll() {
        var xhr = new XMLHttpRequest();
        xhr.open('GET', 'swivel/PushCheck.aspx?sessionid=' + encodeURIComponent(sessionId));
        xhr.onload = function () {
            var answer = (xhr.status == 200) ? xhr.responseText : '';
            if (answer == 'ACCEPTED') post('accepted');
            else if (answer == 'DECLINED') post('cancelled');
            else if (answer == 'PENDING') setTimeout(poll, 2000);
            else post('error');
        };
        xhr.onerror = function () { post('error'); };
        xhr.send();
    }
    poll();
})();
</script>
</body>
</html>
