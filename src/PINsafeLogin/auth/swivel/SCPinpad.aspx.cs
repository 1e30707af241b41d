/*
 * Returns a PNG pinpad image for a session id and pad number, passing any non-200 status from the
 * server through as the response status. Without a session id, the response is left empty.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Web;
using System.Web.UI;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth.swivel
{
	public class SCPinpad : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string sessionId = Request["sessionid"];

            string padNo = Request["padno"];

			SwivelClient client = SwivelClient.GetWebInstance();

			if (!String.IsNullOrEmpty(sessionId)) {
				int status;
                Image img = client.GetPinpadImageForSessionId(sessionId,padNo, out status);
				if (status != ((int)HttpStatusCode.OK)) {
					Response.StatusCode = status;
					Debug.WriteLine(String.Format("SCPinpad.aspx: PINsafe returned status code {0} for user {1}, padno {2}", status, sessionId,padNo));
					return;
				}
				
				Response.ContentType = "image/png";

				Response.AddHeader("Content-Disposition", "inline; filename=pinpad.png");
				if (img != null) {
                    img.Save(Response.OutputStream, ImageFormat.Png);
                    img.Dispose();
				}
			}
		}
	}
}
