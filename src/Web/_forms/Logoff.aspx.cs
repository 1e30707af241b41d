namespace Web._forms {
    using System;
    using System.Web;
    using com.swivelsecure.pinsafe;

    public class Logoff : System.Web.UI.Page
    {
        private const string PINSAFE_COOKIE_NAME = "PINSAFE";
        private const string FEDAUTH_COOKIE_NAME = "FedAuth";
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        protected void Page_Load(object sender, System.EventArgs e)
        {
            HttpCookie cookie;

            // delete the PINsafe cookie
            cookie = Request.Cookies[PINSAFE_COOKIE_NAME];
            if (cookie != null)
            {
                // Browsers delete a cookie whose expiry is in the past; the cookie is removed from
                // the response first so only this expired copy is sent. It carries the domain that
                // Login gave the cookie, or the browser keeps that one.
                cookie.Expires = new DateTime(1970, 1, 1);
                PINsafeSettings settings = new PINsafeSettings();
                if (!string.IsNullOrEmpty(settings.AuthenticationDomain))
                {
                    cookie.Domain = settings.AuthenticationDomain;
                }
                Response.Cookies.Remove(PINSAFE_COOKIE_NAME);
                Response.Cookies.Add(cookie);
            }

            // delete the SharePoint Federation Authentication (SPFA) cookie
            cookie = Request.Cookies[FEDAUTH_COOKIE_NAME];
            if (cookie != null)
            {
                // Removing FedAuth ends the SharePoint session as well as the PINsafe one.
                cookie.Expires = new DateTime(1970, 1, 1);
                Response.Cookies.Remove(FEDAUTH_COOKIE_NAME);
                Response.Cookies.Add(cookie);
            }
        }
    }
}
