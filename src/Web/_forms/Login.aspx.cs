/*
 * Runs a SharePoint forms login page that pairs a one-time code check with SharePoint forms
 * authentication. Page_Load reads PINsafeSettings on every request, and btnLogin_Click later
 * relies on it. Page_Load also chooses which client script to include and which rows to show. On
 * submit, the user is either logged in with the OTC through PINsafeClient or, if non-PINsafe users
 * are allowed and the name is unknown there, simply issued a cookie. The web application, its
 * Default-zone forms provider and a security token are then resolved in turn, and any failure ends
 * with a red message in lblResult; on success a cookie and a session token are written and the
 * browser may be redirected, with IsLocalUrl checking any Source value.
 */
namespace Web._forms {
    using System;
    using System.Web;
    using System.Web.Security;
    using System.Web.SessionState;
    using System.Web.UI;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;
    using System.Drawing;
    using com.swivelsecure.pinsafe;
    using System.IO;


    public class Login : System.Web.UI.Page
    {
        /// <summary>
        /// Name of the browser cookie that carries the value returned by PINsafeClient; its expiry,
        /// HttpOnly flag and optional domain are set in btnLogin_Click.
        /// </summary>
        private const string COOKIE_NAME = "PINSAFE";

        /// <summary>
        /// Created anew in Page_Load on each request; on a postback ASP.NET runs Load before the
        /// button click handler, so btnLogin_Click can read it without a null check.
        /// </summary>
        private PINsafeSettings settings = null;

        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.Label lblResult;
        protected System.Web.UI.WebControls.HiddenField hfRedirectUrl;
        protected System.Web.UI.WebControls.Label lblUsername;
        protected System.Web.UI.WebControls.TextBox txtUsername;
        protected System.Web.UI.WebControls.Label lblPassword;
        protected System.Web.UI.WebControls.TextBox txtPassword;
        protected System.Web.UI.WebControls.Button btnLogin2;
        protected System.Web.UI.HtmlControls.HtmlTableRow otcRow;
        protected System.Web.UI.WebControls.Label lblOTC;
        protected System.Web.UI.WebControls.TextBox txtOTC;
        protected System.Web.UI.WebControls.Button btnLogin;
        protected System.Web.UI.HtmlControls.HtmlTableRow imgRow;
        /// <summary>
        /// Filled in Page_Load from settings, falling back to the default Membership provider's
        /// name; the login handler itself uses the providers configured on the web application's
        /// forms provider.
        /// </summary>
        private string membershipProvider = "";
        private string roleProvider = "";

        protected void Page_Load(object sender, System.EventArgs e)
        {
            settings = new PINsafeSettings();
            membershipProvider = settings.MembershipProvider;
            roleProvider = settings.RoleProvider;
            // Default to sites root membership provider (if any) if none is specified in config file
            if (string.IsNullOrEmpty(membershipProvider))
            {
                MembershipProvider p = Membership.Provider;
                if (p != null)
                {
                    membershipProvider = p.Name;
                }
            }

            // Turing image visibility
            imgRow.Visible = settings.ShowTURing;

            System.Web.UI.ClientScriptManager cs = this.Page.ClientScript;

            // Every branch registers its script under the same key "pinsafeScript", so exactly one
            // of pinsafe1, pinsafe2 or pinsafe3 is included per page.
            if (settings.AllowNonPINsafeUsers)
            {
                // this setting enables an Ajax call to find out if the user is a PINsafe user
                btnLogin2.Style[HtmlTextWriterStyle.Display] = "block";
                otcRow.Style[HtmlTextWriterStyle.Display] = "none";
                imgRow.Style[HtmlTextWriterStyle.Display] = "none";
                if (string.IsNullOrEmpty(settings.RedirectUrl))
                {
                    cs.RegisterClientScriptInclude("pinsafeScript","./pinsafe2.js");
                }
                else
                {
                    cs.RegisterClientScriptInclude("pinsafeScript", "./pinsafe3.js");
                    // The configured redirect URL is put into the form only in this branch,
                    // alongside pinsafe3.js.
                    hfRedirectUrl.Value = settings.RedirectUrl;
                }
            }
            else
            {
                // all users must be PINsafe users so an OTC is requierd from all users
                btnLogin2.Style[HtmlTextWriterStyle.Display] = "none";
                otcRow.Style[HtmlTextWriterStyle.Display] = "";
                imgRow.Style[HtmlTextWriterStyle.Display] = "";
                cs.RegisterClientScriptInclude("pinsafeScript", "./pinsafe1.js");
            }
        }

        protected void btnLogin_Click(object sender, System.EventArgs e)
        {
            string username = txtUsername.Text;
            string password = txtPassword.Text;
            string otc = txtOTC.Text;

            // Stays true unless non-PINsafe users are allowed and UserExists reports the name
            // unknown; the && skips the UserExists call when that setting is off, so every user
            // then needs a valid OTC.
            bool usePINsafe = true;
            PINsafeClient client = new PINsafeClient(settings);
            if (settings.AllowNonPINsafeUsers && !client.UserExists(username))
            {
                // user is not a PINsafe user:  use Active Directory for authentication
                usePINsafe = false;
            }

            // cookie expires after two hours
            DateTime expiry = DateTime.Now.AddHours(2);

            // set PINsafe cookie in client;  will be submitted on each SharePoint site visit
            string pinsafeCookie = usePINsafe ? client.Login(username, "", otc, expiry) : client.GetCookie(username, expiry);
            // The same expiry goes to the client call and to the browser cookie below, so both end
            // two hours from now in server local time. A null result, whether from Login or from
            // GetCookie, falls through to the failure message at the end.
            if (pinsafeCookie != null)
            {
                // check if SharePoint context available
                SPContext spContext = SPContext.Current;
                if (spContext == null)
                {
                    lblResult.Text = "Sharepoint context not found";
                    lblResult.ControlStyle.ForeColor = Color.Red;
                    return;
                }

                // Get the site URL
                string siteUrl = Request.Url.Scheme + "://" + Request.Url.Host;

                // retrieve specified SharePoint web application
                Uri uri = null;
                SPWebApplication webApp = null;
                try
                {
                    uri = new Uri(siteUrl);
                    webApp = SPWebApplication.Lookup(uri);
                }
                catch
                {
                    webApp = null;
                }
                if (webApp == null)
                {
                    if (string.IsNullOrEmpty( settings.WebApplication ) )
                    {
                        lblResult.Text = "Sharepoint web application \"" + siteUrl + "\" not found";
                        lblResult.ControlStyle.ForeColor = Color.Red;
                        return;
                    }
                    uri = new Uri(settings.WebApplication);
                    webApp = SPWebApplication.Lookup(uri);
                    if (webApp == null)
                    {
                        lblResult.Text = "Sharepoint web application not found for \"" + siteUrl + "\" or for \""+ settings.WebApplication + "\"";
                        lblResult.ControlStyle.ForeColor = Color.Red;
                        return;
                    }
                }

                // Only the Default zone's IIS settings are consulted, whichever zone the request
                // arrived through.
                SPIisSettings iis = webApp.IisSettings[SPUrlZone.Default];
                if (iis == null)
                {
                    lblResult.Text = "IIS settings not found";
                    lblResult.ControlStyle.ForeColor = Color.Red;
                    return;
                }

                SPFormsAuthenticationProvider provider = iis.FormsClaimsAuthenticationProvider;
                if (provider == null)
                {
                    lblResult.Text = "Authentication provider not found";
                    lblResult.ControlStyle.ForeColor = Color.Red;
                    return;
                }

                // The typed username and password are checked here against the membership and role
                // providers of the web application's forms provider, not the membershipProvider
                // field; a null token is treated as a failed login.
                System.IdentityModel.Tokens.SecurityToken sctoken =
                    SPSecurityContext.SecurityTokenForFormsAuthentication(uri,
                    provider.MembershipProvider,
                    provider.RoleProvider,
                    username,
                    password);

                if (sctoken == null)
                {
                    lblResult.Text = "Sharepoint authentication failed";
                    lblResult.ControlStyle.ForeColor = Color.Red;
                    return;
                }

                // HttpOnly keeps the cookie away from client script. Domain is set only when
                // configured, so the cookie can be sent to other hosts under that domain;
                // otherwise the browser scopes it to the current host.
                HttpCookie cookie = new HttpCookie(COOKIE_NAME, pinsafeCookie);
                cookie.Expires = expiry;
                cookie.HttpOnly = true;

                if (!string.IsNullOrEmpty(settings.AuthenticationDomain))
                {
                    cookie.Domain = settings.AuthenticationDomain;
                }

                // The cookie is added to the response here, before the session token; the early
                // return below does not take it back out.
                Response.SetCookie(cookie);

                // Writes the cookie to the browser and logs in to Sharepoint 
                // only if the passed through credentials are valid
                Microsoft.SharePoint.IdentityModel.SPFederationAuthenticationModule fam = Microsoft.SharePoint.IdentityModel.SPFederationAuthenticationModule.Current;
                if (fam == null)
                {
                    lblResult.Text = "Federation authentication module not found";
                    lblResult.ControlStyle.ForeColor = Color.Red;
                    return;
                }
                // Signs the user in to SharePoint by writing the session token; after this only
                // the redirect target remains to be decided.
                fam.SetPrincipalAndWriteSessionToken(sctoken);

                string authUrl = settings.AuthUrl;
                string source = Request["Source"];
                // AuthUrl takes precedence over Source. With AuthUrl /auth.aspx and a local Source
                // /sites/a the target is /auth.aspx?Source=/sites/a, and a non-local Source is
                // dropped. Without AuthUrl a local Source becomes the target, and with neither the
                // page stays and reports success.
                if (!string.IsNullOrEmpty(authUrl))
                {
                    if (!string.IsNullOrEmpty( source ) && IsLocalUrl(source))
                    {
                        authUrl = authUrl + "?" + "Source=" + source;
                    }
                    Response.Redirect(authUrl);
                    return;
                }
                else if (!string.IsNullOrEmpty(source) && IsLocalUrl(source))
                {
                    Response.Redirect(source);
                    return;
                }

                lblResult.Text = "Authentication succeeded";
                lblResult.ControlStyle.ForeColor = Color.Green;
            }
            else
            {
                lblResult.Text = "PINsafe authentication failed.";
                lblResult.ControlStyle.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Returns true only for a URL that stays on this site. Any control character anywhere
        /// rejects it, and so does any string Uri cannot parse.
        /// </summary>
        private bool IsLocalUrl(string url)
        {
            foreach (char c in url)
            {
                if (char.IsControl(c))
                {
                    return false;
                }
            }
            Uri target;
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out target))
            {
                return false;
            }
            // Relative URLs pass unless they start with //, /\ or \, which can be read as pointing
            // to another host: /sites/a passes and //other.example/x fails.
            if (!target.IsAbsoluteUri)
            {
                return !url.StartsWith("//") && !url.StartsWith("/\\") && !url.StartsWith("\\");
            }
            return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                && string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
