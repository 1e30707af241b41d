using System;
using System.Web;
using System.Web.UI;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth.swivel {
	public class CheckClient : Page {
		protected void Page_Load(object sender, EventArgs e) {
			var client = SwivelClient.GetWebInstance();

			var s = client.Settings;

			var allow = s.FilterEnabled && client.CheckClientIP(Request.UserHostAddress);

			// We need a specific format the client can interpret in the order it expects,
			// and can be modified later
			Response.Write("<html><body><p>");
			// One digit per setting, in a fixed order the client reads by position. Adding or
			// reordering settings breaks clients.
			Response.Write(allow ? '1' : '0'); // Filter enabled
			Response.Write(s.AllowNonPINsafeUsers ? '1' : '0');
			Response.Write(s.ShowTURing ? '1' : '0');
			Response.Write(s.ShowMessage ? '1' : '0');
			Response.Write(s.AutoShow ? '1' : '0');
			Response.Write(s.ShowPinpad ? '1' : '0');
			Response.Write(s.ShowChangePin ? '1' : '0');
			Response.Write(s.EnableMultipleUsernames ? '1' : '0');
			Response.Write(s.UsePush ? '1' : '0');
			Response.Write("</p></body></html>");
		}
	}
}
