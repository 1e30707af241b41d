/*
 * Sends a session's security string as an inline GIF image; with no session id, the client issues
 * a fresh session for the username and draws that session's string instead.
 */
namespace Web._forms {
    using com.swivelsecure.pinsafe;

    public class SCImage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            string sessionId = Request["sessionid"];
            string username = Request["username"];

            PINsafeClient client = new PINsafeClient();
            int statusCode;
            System.Drawing.Image img = client.GetImage(sessionId, username, out statusCode);
            // When neither the session id nor the username finds a session, the client reports
            // 404, and that status goes back with no body.
            if (statusCode != 200)
            {
                Response.StatusCode = statusCode;
                return;
            }

            Response.ContentType = "image/gif";
            Response.AddHeader("Content-Disposition", "inline; filename=turing.gif");
            if (img != null)
            {
                img.Save(Response.OutputStream, System.Drawing.Imaging.ImageFormat.Gif);
                img.Dispose();
            }
        }
    }
}
