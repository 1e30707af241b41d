/*
 * Serves a GIF. With no username it checks server connectivity and returns the client's blank
 * image, or 404 if no server is found. With a username it fetches a message image when type is
 * message, otherwise the regular image. When EnableMultipleUsernames is on and an attribute is
 * given, the name is first resolved with GetUsernameByAttribute. Any non-200 status from the
 * server becomes the response status, with no body.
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
	public class SCImage : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string username = Request["username"];

            SwivelClient client = SwivelClient.GetWebInstance();

            if (String.IsNullOrEmpty(username)) {
                // Blank image, just to check server connection
                if (!client.CheckServers(true)) {
                    Response.StatusCode = 404;
                    Debug.WriteLine("SCImage.aspx: No PINsafe server found");
                    return;
                }

                Response.ContentType = "image/gif";
                Response.AddHeader("Content-Disposition", "inline; filename=turing.gif");

                Image img = SwivelClient.BlankImage;
                if (img != null) {
                    img.Save(Response.OutputStream, ImageFormat.Gif);
                }
            } else {
                string type = Request["type"];
                int status;

                SwivelRequest request = new SwivelRequest();

                if (client.Settings.EnableMultipleUsernames) {
                    string attribute = Request["attribute"];
                    if(!String.IsNullOrEmpty(attribute)) {
                        username = client.GetUsernameByAttribute(request, attribute, username);
                        // A fresh request keeps the lookup's outcome out of the image call.
                        request = new SwivelRequest();
                    }
                }

                Image img = (type != null && "message".Equals(type)) ? client.GetMessage(request, null, username, out status) : client.GetImage(request, null, username, out status);
                if (status != ((int)HttpStatusCode.OK)) {
                    Response.StatusCode = status;
                    Debug.WriteLine(String.Format("SCImage.aspx: PINsafe returned status code {0} for user {1}", status, username));
                    return;
                }

                Response.ContentType = "image/gif";

                Response.AddHeader("Content-Disposition", "inline; filename=turing.gif");
                if (img != null) {
                    img.Save(Response.OutputStream, ImageFormat.Gif);
                    img.Dispose();
                }
            }
		}
	}
}
