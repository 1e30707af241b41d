/*
 * Starts a session for a user and writes the session id as plain text, resolving an
 * attribute-based name first when EnableMultipleUsernames is on. A failed request writes ERROR:
 * plus the error. A blank id writes an empty answer when AllowNonPINsafeUsers is on; otherwise a
 * RandomSessionId value is written in its place.
 */
using System;
using System.Web;
using System.Web.UI;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth.swivel
{
	public class SessionStart : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			string username = Request["username"];

			if (String.IsNullOrEmpty(username)) {
				Response.Write("");
				return;
			}

			SwivelClient client = SwivelClient.GetWebInstance();
			SwivelRequest request = new SwivelRequest();

			if (client.Settings.EnableMultipleUsernames) {
				string attribute = Request["attribute"];
				if (!String.IsNullOrEmpty(attribute)) {
                    username = client.GetUsernameByAttribute(request, attribute, username);
					request = new SwivelRequest();
				}
			}

            string sessionId = client.StartSession(request, username);
			// The request status is checked before the id, so an error is reported even if an id
			// came back.
			if (request.Status != SwivelRequest.SwivelStatus.Ok) {
				sessionId = "ERROR: " + request.Error;
			} else if (String.IsNullOrEmpty(sessionId)) {
				if (client.Settings.AllowNonPINsafeUsers) {
					Response.Write("");
					return;
				}
				sessionId = client.RandomSessionId();
			}

			Response.Write(sessionId);
		}
	}
}
