/*
 * Changes a user's PIN through SwivelClient.ChangePin. On the first load it reads the username,
 * redirect target and reason code from the request and sets the message. On postback it either
 * cancels or validates the four OTC fields and calls ChangePin. After a successful change or an
 * allowed cancel, CheckCookies copies a PINSAFE_CP value into PINSAFE when PINSAFE is absent, and
 * the user goes to the redirect target if IsLocalUrl accepts it, otherwise to the logon path.
 */
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using com.cydalix.pinsafe;

namespace PINsafeLogin.auth.swivel
{
	public class ChangePIN : System.Web.UI.Page
	{
		private const string COOKIE_NAME = "PINSAFE";
		private const string CP_COOKIE_NAME = "PINSAFE_CP";

		protected HtmlForm changePinForm;
		protected HiddenField txtRedirect;
		protected HiddenField txtReason;

		protected string Username { get; private set; }

		protected string Result { get; private set; }

		protected bool CanCancel { get; private set; }

		protected bool IsRtl { get; private set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			if (!IsPostBack) {
				if (!String.IsNullOrEmpty(Request["username"])) {
					Username = Request["username"];
				}

				if (!String.IsNullOrEmpty(Request["redirect"])) {
					txtRedirect.Value = Request["redirect"];
				}

				if (!String.IsNullOrEmpty(Request["reason"])) {
					string reason = Request["reason"];
					// Reason 1 (expired) is the only code that forbids cancelling; for example,
					// reason 3 gives CanCancel true and the expiring-shortly message.
					CanCancel = !"1".Equals(reason);

					if ("1".Equals(reason)) {
						Result = "Your PIN has expired. Please change it before continuing to OWA";
					} else if ("2".Equals(reason)) {
						Result = "Your PIN will expire within the next 24 hours. It is recommended that you change it before continuing to OWA";
					} else if ("3".Equals(reason)) {
						Result = "Your PIN will expire shortly. Please consider changing it";
					} else {
						Result = "";
					}
				}
				IsRtl = false;
			}

			// A cancel field in the post takes precedence over a change attempt.
			if (IsPostBack && Request["cancel"] != null) {
				DoCancel();
			} else if (IsPostBack) {
				string username = Request["username"];
				string oldOtc = Request["oldOTC"];
				string newOtc = Request["newOTC"];

				// Checks run in order and stop at the first failure, whose message is kept only if
				// Result is still empty; newOTC must equal newOTC2 by ordinal comparison.
				bool ok = true;
				if (String.IsNullOrEmpty(username)) {
					if(String.IsNullOrEmpty(Result))
						Result = "Please enter your username";
					ok = false;
				}
				if (ok && String.IsNullOrEmpty(oldOtc)) {
					if(String.IsNullOrEmpty(Result))
						Result = "Please enter the OTC for the current PIN";
					ok = false;
				}
				if (ok && String.IsNullOrEmpty(newOtc)) {
					if(String.IsNullOrEmpty(Result))
						Result = "Please enter the OTC for the new PIN";
					ok = false;
				}
				if (ok && String.CompareOrdinal(newOtc, Request["newOTC2"]) != 0) {
					if (String.IsNullOrEmpty(Result))
						Result = "The OTCs for the new PIN do not match";
					ok = false;
				}

				if (ok) {
					ChangePin(username, oldOtc, newOtc);
				}
			}

			// Result reaches the hidden field on every load, including after a validation or
			// change failure.
			txtReason.Value = Result;
		}

		/// <summary>
		/// Acts only when no PINSAFE cookie was sent: the PINSAFE_CP value moves into a new PINSAFE
		/// cookie, and the CP cookie is expired by dating it 1970.
		/// </summary>
		private void CheckCookies()
		{
			HttpCookie cookie = Request.Cookies[COOKIE_NAME];
			if (cookie == null) {
				cookie = Request.Cookies[CP_COOKIE_NAME];
				if (cookie != null) {
					string value = cookie.Value;
					cookie = new HttpCookie(COOKIE_NAME, value);
					cookie.Path = "/";
					Response.Cookies.Add(cookie);

					cookie = new HttpCookie(CP_COOKIE_NAME, "");
					cookie.Path = "/";
					cookie.Expires = new DateTime(1970, 1, 1);
					Response.Cookies.Add(cookie);
				}
			}
		}

		private void ChangePin(string username, string oldOtc, string newOtc)
		{
			SwivelClient client = SwivelClient.GetWebInstance();
			SwivelRequest request = new SwivelRequest();
			// Empty strings fill the two middle arguments; on failure, the server's error becomes
			// the page message and no redirect occurs.
			if (client.ChangePin(request, username, "", "", oldOtc, newOtc)) {
				CheckCookies();
				/* Go back to whence you came */
				string url = IsLocalUrl(txtRedirect.Value) ? txtRedirect.Value : client.Settings.LogonPath;
				Response.Redirect(url);
			} else {
				Result = request.Error;
			}
		}

		private void DoCancel()
		{
			// Reason 1 blocks cancelling here as well, so a cancel post cannot get past an expired
			// PIN.
			if ("1".Equals(Request["reason"])) {
				/* Cannot continue, must change PIN */
				Result = "Your PIN has expired. You must change it before continuing to OWA";
				return;
			}

			/* This function must check the cookies and redirect if necessary */
			CheckCookies();

			SwivelClient client = SwivelClient.GetWebInstance();
			/* Go back to whence you came */
			string url = IsLocalUrl(txtRedirect.Value) ? txtRedirect.Value : client.Settings.LogonPath;
			Response.Redirect(url);
		}

		private bool IsLocalUrl(string url)
		{
			if (String.IsNullOrEmpty(url) || Char.IsWhiteSpace(url[0]) || url.StartsWith("//") || url.IndexOf('\\') >= 0) {
				return false;
			}
			foreach (char c in url) {
				if (Char.IsControl(c)) {
					return false;
				}
			}
			Uri uri;
			if (Uri.TryCreate(url, UriKind.Absolute, out uri)) {
				return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
					&& String.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
			}
			return true;
		}

		protected string GetVersionFolder() {
			SwivelClient client = SwivelClient.GetWebInstance();
			return client.Settings.CurrentVersion;
		}
	}
}
