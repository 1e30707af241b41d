// Stand-in of the SharePoint server types that the forms sign-in calls. The one web application
// is at the URL of the SharePointWebApplicationUrl setting; passwords are checked against the
// forms credentials in web.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        /// <summary>There during a request.</summary>
        public static SPContext Current { get { return (HttpContext.Current == null) ? null : new SPContext(); } }
    }

    public static class SPSecurityContext
    {
        public static SecurityToken SecurityTokenForFormsAuthentication(Uri context, string membershipProvider, string roleProvider, string username, string password)
        {
#pragma warning disable 618
            return FormsAuthentication.Authenticate(username, password) ? new UserNameSecurityToken(username, password) : null;
#pragma warning restore 618
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default }

    public class SPFormsAuthenticationProvider
    {
        public string MembershipProvider { get; set; }
        public string RoleProvider { get; set; }
    }

    public class SPIisSettings
    {
        public SPFormsAuthenticationProvider FormsClaimsAuthenticationProvider { get; set; }
    }

    public class SPWebApplication
    {
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; private set; }

        /// <summary>The web application whose scheme, host and port are the URL's, else null.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            Uri url = new Uri(ConfigurationManager.AppSettings["SharePointWebApplicationUrl"]);
            if (Uri.Compare(url, requestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0) {
                return null;
            }
            SPIisSettings zone = new SPIisSettings { FormsClaimsAuthenticationProvider = new SPFormsAuthenticationProvider() };
            return new SPWebApplication { IisSettings = new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, zone } } };
        }
    }
}

namespace Microsoft.SharePoint.IdentityModel
{
    public class SPFederationAuthenticationModule
    {
        /// <summary>There during a request.</summary>
        public static SPFederationAuthenticationModule Current { get { return (HttpContext.Current == null) ? null : new SPFederationAuthenticationModule(); } }

        /// <summary>Signs the token's user in for this request and writes the FedAuth session cookie.</summary>
        public void SetPrincipalAndWriteSessionToken(SecurityToken token)
        {
            HttpContext context = HttpContext.Current;
            string username = ((UserNameSecurityToken)token).UserName;
            context.User = new GenericPrincipal(new GenericIdentity(username, "Forms"), new string[0]);
            HttpCookie cookie = new HttpCookie("FedAuth", Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
            cookie.HttpOnly = true;
            context.Response.Cookies.Add(cookie);
        }
    }
}
