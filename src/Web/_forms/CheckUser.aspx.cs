/*
 * Writes True or False as the whole response, saying whether the authentication client knows the
 * username; a missing or empty username gives False without asking the client.
 */
namespace Web._forms {
    public class CheckUser : System.Web.UI.Page
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            string username = Request["username"];
            if (username == null || "".Equals(username))
            {
                Response.Output.Write(false);
            }
            else
            {
                com.swivelsecure.pinsafe.PINsafeClient client = new com.swivelsecure.pinsafe.PINsafeClient();
                Response.Output.Write(client.UserExists(username));
            }
            Response.End();
        }
    }
}
