/*
 * Handles the logon post. It first checks whether the caller already holds valid cookies. If not,
 * it authenticates the user through SwivelClient, optionally starting a push request first, and on
 * success forwards the original form fields to the auth path with a new cookie. Page_Load drives
 * the whole flow. GetOwaState gathers the original form fields, either fresh from Request.Form or
 * restored from the owaState parameter, which EncodeState and DecodeState round-trip through
 * URL-safe Base64 via ToBase64 and FromBase64. The push flow spans two requests: the first fills
 * the SessionId, Username and OwaState fields and renders the page, and the second arrives with
 * AuthState and the OTC set.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth
{
    public class SwivelLogon : Page
    {
        #region UI Controls
        /// <summary>
        /// Server-side form controls: the push flow writes SessionId, Username and OwaState into
        /// them so the rendered page carries that state into the next post, and the page reads
        /// AuthState and OTC back from that post.
        /// </summary>
        protected HtmlForm HtmlForm;
        protected HtmlInputText OTC;
        protected HtmlInputText Username;
        protected HtmlInputText SessionId;
        protected HtmlInputText AuthState;
        protected HtmlInputText OwaState;
        #endregion

        /// <summary>
        /// Messages for the rendered page: Result carries failures and Info carries the push
        /// prompt.
        /// </summary>
        public string Result { get; private set; }
        public string Info { get; private set; }

        /// <summary>
        /// COOKIE_NAME is the normal logon cookie; CP_COOKIE_NAME is used instead when a PIN status
        /// is set and RedirectChangePin is on.
        /// </summary>
        private const string COOKIE_NAME = "PINSAFE";
        private const string CP_COOKIE_NAME = "PINSAFE_CP";

        protected void Page_Load(object sender, EventArgs e)
        {
            /* Always validate the user when they first authenticate */
            bool bLoggedIn = false;

            /* Always query the PINsafe servers for authentication when required */
            SwivelClient client = SwivelClient.GetWebInstance();
            SwivelSettings settings = client.Settings;

            string logonPath = settings.LogonPath;
            string authPath = settings.AuthPath;

            var authCookie = Request.Cookies[COOKIE_NAME];
            var sessCookie = Request.Cookies["sessionid"];
            var caCookie = Request.Cookies["caCookie"];

            // All three cookies must be present before the auth cookie is checked with the server;
            // if any is missing, bLoggedIn stays false and full authentication follows.
            if (authCookie != null && sessCookie != null && caCookie != null) {
                // We have the cookies, check the authentication cookie is still valid
                if (client.CookieValid(authCookie.Value)) {
                    bLoggedIn = true;
                } else {
                    Debug.WriteDebug("Authentication cookie is not valid");
                }
            }

            // Read before the push branch so the fields can be re-encoded into the page and
            // restored on the next post.
            NameValueCollection owaState = GetOwaState();

            string username = Request["username"];

            string otc = OTC.Value;

            // When the bound control is empty, the raw request value named otc is used instead.
            if (String.IsNullOrEmpty(otc)) {
                otc = Request["otc"];
            }

            string attribute = Request["userAttribute"];

            string destination = Request["destination"];

            // Any destination that IsLocalUrl rejects, or none at all, is replaced by the
            // configured OwaPath.
            if (string.IsNullOrEmpty(destination) || !IsLocalUrl(destination)) {
                destination = settings.OwaPath;
            }

            // Local time now plus the idle timeout; for example, IdleTimeSecs 1200 gives an expiry
            // 20 minutes from now.
            DateTime cookieExpires = DateTime.Now + TimeSpan.FromSeconds(settings.IdleTimeSecs);

            // This request object collects the error and warnings from CheckAuthenticationRequired
            // and the login calls, which the PIN-status checks read below.
            SwivelRequest request = new SwivelRequest();

            if (!bLoggedIn) {
                // 0 means no PIN notice, 1 means expired or must change, 2 means expires today,
                // and 3 means expires soon.
                int pinStatus = 0;

                // If they have not yet authenticated we need to perform the correct authentication
                bool authRequired = client.CheckAuthenticationRequired(request, username, Request.UserHostAddress);

                Debug.WriteLine((authRequired ? "Authentication required" : "Authentication NOT required") + " for authentication");

                // Only need to check authentication state if authentication is required
                // and push is enabled.
                if (settings.UsePush && authRequired) {
                    // If OTC is blank or state is not set then initiate Push. Otherwise check state.
                    if ((String.IsNullOrEmpty(otc)) || String.IsNullOrEmpty(AuthState.Value)) {
                        Debug.WriteLine("Initiating Push authentication for " + username);

                        string password = Request["password"];
                        SwivelRequest pwReq = new SwivelRequest();
                        // pwReq keeps the password check and session start apart from request,
                        // whose error and warnings drive the PIN status.
                        bool passwordOk = client.CheckPassword(pwReq, username, password);
                        if (!passwordOk) {
                            Result = "Password is incorrect";
                            Debug.WriteLine("Password authentication failed");
                            // Redirects to the validated destination and ends the response.
                            Response.Redirect(destination, true);
                            return;
                        }

                        string sessionId = client.StartSession(pwReq, username);
                        int result = 0;

                        if (String.IsNullOrEmpty(sessionId)) {
                            Result = "Cannot start session for user " + username;
                        } else {
                            // Once the push is sent, the session id goes into the hidden field so
                            // the next post can continue the flow; the page then renders instead
                            // of redirecting.
                            client.StartPushRequest(sessionId, ref result);
                            Info = "Push request sent. Please check your phone and respond";
                            SessionId.Value = sessionId;
                        }

                        Username.Value = username;
                        // The original form fields travel as encoded text, because the next post
                        // comes from this page and GetOwaState restores them from it.
                        OwaState.Value = EncodeState(owaState);
                        return;
                    }

                    // Check the auth state
                    if ("cancelled".Equals(AuthState.Value)) {
                        Debug.WriteLine(String.Format("Push cancelled for {0}", Username.Value));
                        Response.Redirect(settings.LogonPath);
                        return;
                    } else if ("error".Equals(AuthState.Value)) {
                        Debug.WriteLine("An error occurred during Push");
                        Result = "Error";
                        return;
                    } else {
                        Debug.WriteLine(String.Format("Push completed for user {0}", Username.Value));
                    }
                }
                // The password comes from the saved form fields only when CheckPassword is set;
                // otherwise an empty string goes to the login calls.
                string password2 = (settings.CheckPassword) ? owaState["password"] : "";

                // Actual Authentication here
                string cookie;
                // LoginByAttribute is used whenever a userAttribute was posted; when
                // authentication is not required, a cookie is requested with only the username and
                // expiry.
                if (authRequired) {
                    cookie = (String.IsNullOrEmpty(attribute)) ?
                        client.Login(request, username, password2, otc, cookieExpires) : client.LoginByAttribute(request, username, attribute, password2, otc, cookieExpires);
                } else {
                    cookie = client.GetCookie(username, cookieExpires);
                }

                // An expired PIN arrives as an error rather than a warning, so it is split out; it
                // is not logged as an authentication error and it sets status 1.
                var pinExpired = (request.Error != null) && request.Error.Equals("AGENT_ERROR_PIN_EXPIRED");

                if (!String.IsNullOrEmpty(request.Error) && !pinExpired) {
                    Debug.WriteLine("Received authentication error: " + request.Error);
                }

                // Warnings are scanned only when the PIN has not expired; the first PIN-related
                // warning fixes the status and ends the scan, and other warnings before it are
                // only logged.
                if (pinExpired) {
                    Debug.WriteLine("PIN has expired for user \"" + username + "\"");
                    pinStatus = 1;
                } else if (request.Warnings != null) {
                    foreach (var warning in request.Warnings) {
                        if (warning.Equals("AGENT_WARN_PIN_EXPIRY")) {
                            Debug.WriteLine("PIN will expire soon for user \"" + username + "\"");
                            pinStatus = 3;
                            break;
                        } else if (warning.Equals("AGENT_WARN_PIN_EXPIRES_TODAY")) {
                            Debug.WriteLine("PIN will expire today for user \"" + username + "\"");
                            pinStatus = 2;
                            break;
                        } else if (warning.Equals("AGENT_WARN_CHANGE_PIN")) {
                            Debug.WriteLine("User \"" + username + "\" must change PIN.");
                            pinStatus = 1;
                            break;
                        } else {
                            Debug.WriteLine("Received authentication warning: " + warning);
                        }
                    }
                }

                // Put the PIN status at the start of the cookie string if it is set
                if (pinStatus > 0) {
                    // The status digit is prefixed to the cookie, or to the username when no
                    // cookie came back. For example, status 2 with cookie abc gives 2abc, and with
                    // no cookie for user bob gives 2bob, so any set status leads to the post
                    // below.
                    cookie = (cookie == null) ? pinStatus.ToString() + username : pinStatus.ToString() + cookie;
                }

                // Based on the PIN status choose the cookie to set
                string cookieName = (pinStatus > 0 && settings.RedirectChangePin) ? CP_COOKIE_NAME : COOKIE_NAME;

                // Only a null cookie with status 0 falls through to the logon redirect below.
                if (cookie != null) {
                    // Setup OWA logon cookie to be sent on redirect
                    authCookie = new HttpCookie(cookieName, cookie);
                    authCookie.Path = "/";
                    authCookie.HttpOnly = true;
                    // Sent only over HTTPS and hidden from script; path / lets the auth path
                    // receive it.
                    authCookie.Secure = true;

                    // Posts the original form fields to the auth path together with the new
                    // cookie.
                    RedirectAndPost(authPath, authCookie, owaState);

                    return;
                }
            }

            // Reached both when the existing cookies were valid and when no cookie was produced;
            // the outgoing COOKIE_NAME entry is dropped and the browser goes to the logon page
            // with reason=2 and the encoded destination.
            Response.Cookies.Remove(COOKIE_NAME);
            Response.Redirect(logonPath + "?replaceCurrent=1&reason=2&url=" + HttpUtility.UrlEncode(destination));
        }

        private bool IsLocalUrl(string url)
        {
            if (String.IsNullOrEmpty(url) || Char.IsWhiteSpace(url[0]) || url.StartsWith("//") || url.IndexOf('\\') >= 0)
            {
                return false;
            }
            foreach (char c in url)
            {
                if (Char.IsControl(c))
                {
                    return false;
                }
            }
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && String.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
            }
            // Anything that does not parse as an absolute URI is treated as relative and accepted,
            // for example /owa/.
            return true;
        }

        /// <summary>
        /// An owaState parameter means a push round-trip is in progress, so the saved fields are
        /// restored; otherwise every posted form key is copied. In verbose mode, the values of keys
        /// containing password are logged as XXXX.
        /// </summary>
        private NameValueCollection GetOwaState()
        {
            NameValueCollection owaState = new NameValueCollection();

            string paramOwaState = Request["owaState"];

            if (String.IsNullOrEmpty(paramOwaState))
            {
                foreach (string key in Request.Form.AllKeys)
                {
                    // Request[key] searches the query string before the form, so a query value
                    // with the same name wins over the posted one.
                    owaState[key] = Request[key];
                }
                Debug.WriteDebug("Reading OWA state from logon page");
            }
            else
            {
                DecodeState(owaState, paramOwaState);
                Debug.WriteDebug("Restoring OWA state from saved data");
            }
            if (Debug.Verbose)
            {
                foreach (string key in owaState)
                {
                    string val = (key.Contains("password")) ? "XXXX" : owaState[key];
                	Debug.WriteLine("\t" + key + " = " + val);
                }
            }
            return owaState;
        }
        
        /// <summary>
        /// Each entry becomes &lt;[([key])=([value])]&gt;, concatenated in the collection's order
        /// and then Base64url-encoded; for example, user=bob becomes &lt;[([user])=([bob])]&gt;
        /// before encoding. A null collection yields the encoding of an empty string.
        /// </summary>
        private string EncodeState(NameValueCollection state)
        {
            StringBuilder buff = new StringBuilder();

            if (state != null)
            {
                foreach (string key in state)
                {
                    buff.Append("<[([");
                    buff.Append(key);
                    buff.Append("])=([");
                    buff.Append(state[key]);
                    buff.Append("])]>");
                }
            }

            return ToBase64(buff.ToString());
        }

        /// <summary>
        /// Standard Base64 made URL-safe: padding is stripped, + becomes - and / becomes _.
        /// </summary>
        private string ToBase64(string data)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data))
                .TrimEnd(new char[] { '=' })
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Reverses ToBase64 and restores the padding from length mod 4: a remainder of 2 needs ==,
        /// 3 needs =, and 0 needs none. A remainder of 1 or any invalid character makes Convert
        /// throw, and the method then returns an empty string.
        /// </summary>
        private string FromBase64(string data)
        {
            string encString = data.Replace('_', '/').Replace('-', '+');
            int mod4 = encString.Length % 4;
            switch (mod4)
            {
                case 2:
                    encString += "==";
                    break;
                case 3:
                    encString += "=";
                    break;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(encString);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return "";
            }
        }

        /// <summary>
        /// Parses the marker format written by EncodeState, clearing state first. It stops at the
        /// first entry whose markers are incomplete and keeps the entries before it, so an
        /// undecodable string leaves state empty.
        /// </summary>
        private void DecodeState(NameValueCollection state, string encodedState)
        {
            string data = FromBase64(encodedState);
            state.Clear();
            
            int startPos = data.IndexOf("<[");
            while (startPos >= 0)
            {
                int keyPos = data.IndexOf("([", startPos + 2);
                if (keyPos < 0)
                {
                    break;
                }
                keyPos += 2;
                int keyEnd = data.IndexOf("])", keyPos);
                // Also catches the -1 returned when no closing marker exists.
                if (keyEnd < keyPos)
                {
                    break;
                }
                string key = data.Substring(keyPos, keyEnd - keyPos);

                int valPos = data.IndexOf("=([", keyEnd + 2);
                if (valPos < 0)
                {
                    break;
                }
                valPos += 3;
                int valEnd = data.IndexOf("])", valPos);
                if (valEnd < 0)
                {
                    break;
                }
                string val = data.Substring(valPos, valEnd - valPos);
                               
                state.Add(key, val);

                // Resumes after this entry's closing ]> and then looks for the next <[.
                startPos = data.IndexOf("]>", valEnd);
                if (startPos < 0)
                {
                    break;
                }
                startPos += 2;
                startPos = data.IndexOf("<[", startPos);
            }
        }
        
        /// <summary>
        /// Discards any buffered output, attaches the cookie, and writes a page whose onload
        /// submits a hidden-field form to destUrl, so the browser resends the fields as a POST. The
        /// URL, keys and values are attribute-encoded, and Response.End stops further page
        /// processing.
        /// </summary>
        private void RedirectAndPost(String destUrl, HttpCookie authCookie, NameValueCollection owaState)
        {
            Response.Clear();

            if (authCookie != null)
            {
                Response.Cookies.Add(authCookie);
            }

            StringBuilder strForm = new StringBuilder("<html>");
            strForm.Append("<body onload='document.forms[0].submit()'>");
            strForm.AppendFormat("<form action='{0}' method='post'>", HttpUtility.HtmlAttributeEncode(destUrl));

            foreach (string key in owaState.AllKeys)
            {
                strForm.AppendFormat("<input type='hidden' name='{0}' value='{1}'>", HttpUtility.HtmlAttributeEncode(key), HttpUtility.HtmlAttributeEncode(owaState[key]));
            }

            strForm.Append("</form>");
            strForm.Append("</body>");
            strForm.Append("</html>");
            Response.Write(strForm.ToString());
            Response.End();
        }
    }
}
