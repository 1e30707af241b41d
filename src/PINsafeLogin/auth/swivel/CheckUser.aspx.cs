/*
 * Answers a username lookup with a short text inside a paragraph. When AllowNonPINsafeUsers is
 * off, it answers default or true without asking the server, depending on EnableMultipleUsernames.
 * When it is on, a blank username gives an empty answer; otherwise the page writes
 * UserExistsByAttribute's string or UserExists's boolean, which is rendered as True or False.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Globalization;
using com.cydalix.pinsafe;


namespace PINsafeLogin.auth.swivel
{
    public class CheckUser : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            string username = Request["username"];

            SwivelClient client = SwivelClient.GetWebInstance();
            SwivelSettings settings = client.Settings;

            // We need a specific format the client can interpret in the order it expects
            // and can be modified later
            Response.Write("<html><body><p>");
            if (settings.AllowNonPINsafeUsers)
            {
                if (String.IsNullOrEmpty(username))
                {
                    Response.Output.Write("");
                }
                else
                {
                    SwivelRequest request = new SwivelRequest();
                    string exists = ((settings.EnableMultipleUsernames) ? client.UserExistsByAttribute(request, username, settings.UserAttributes) : client.UserExists(request, username).ToString(CultureInfo.InvariantCulture));
                    Response.Output.Write(exists);
                }
            }
            else
            {
                Response.Output.Write((settings.EnableMultipleUsernames) ? "default" : "true");
            }
            Response.Write("</p></body></html>");
            // Ends the response so no further markup follows the closing tags.
            Response.End();
        }
    }
}
