// Stand-in of the authentication server's client for the SharePoint sign-in. It hands on to
// SwivelClient, which holds the rules and the stand-in server.
using System;
using System.Drawing;
using com.cydalix.pinsafe;

namespace com.swivelsecure.pinsafe
{
    /// <summary>Each property is the web application's web.config appSetting of the same name.</summary>
    public class PINsafeSettings : SwivelSettings
    {
        public string MembershipProvider { get { return Get("MembershipProvider"); } }
        public string RoleProvider { get { return Get("RoleProvider"); } }
        public string RedirectUrl { get { return Get("RedirectUrl"); } }
        public string WebApplication { get { return Get("WebApplication"); } }
        public string AuthenticationDomain { get { return Get("AuthenticationDomain"); } }
        public string AuthUrl { get { return Get("AuthUrl"); } }
    }

    public class PINsafeClient
    {
        private readonly SwivelClient client;

        public PINsafeClient() : this(new PINsafeSettings())
        {
        }

        public PINsafeClient(PINsafeSettings settings)
        {
            client = new SwivelClient(settings);
        }

        public bool UserExists(string username)
        {
            return client.UserExists(new SwivelRequest(), username);
        }

        public string Login(string username, string password, string otc, DateTime expiry)
        {
            return client.Login(new SwivelRequest(), username, password, otc, expiry);
        }

        public string GetCookie(string username, DateTime expiry)
        {
            return client.GetCookie(username, expiry);
        }

        public Image GetImage(string sessionId, string username, out int statusCode)
        {
            return client.GetImage(new SwivelRequest(), sessionId, username, out statusCode);
        }
    }
}
