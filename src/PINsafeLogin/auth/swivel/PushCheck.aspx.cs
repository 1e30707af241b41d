/*
 * Relays the push status for a session id, passing on the server's status code, content type and
 * body. Without a sessionid parameter it writes NO_SESSION_ID with the default status and stops.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth.swivel
{
    public class PushCheck : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Expect only one argument at this time
            string sessionId = Request["sessionid"];
            if (String.IsNullOrEmpty(sessionId)) {
                Response.Write("NO_SESSION_ID");
                Response.Flush();
                Debug.WriteLine("PushCheck: No session ID");
                return;
            }

            SwivelClient client = SwivelClient.GetWebInstance();

            // We only want a status, we don't want to do anything else
            string result, contenttype;
            int status;
            result = client.CheckPushStatus(sessionId, out contenttype, out status);

            // Status and content type come from CheckPushStatus's out parameters, so the caller
            // sees the server's answer as is.
            Response.StatusCode = status;
            Response.ContentType = contenttype;
            Response.Write(result);
            Response.Flush();

            Debug.WriteLine("PushCheck: " + result);
        }
    }

}
