/*
 * Xunit tests run the SharePoint forms pages under /_forms against three configurations, "web",
 * "web-allow" and "web-redirect", through the shared Host fixture. SignIn reads the Login form,
 * fills it in and posts it back as the button does. The tests then check the redirect, the page
 * text and the PINSAFE and FedAuth cookies. Logoff, CheckUser and SCImage are also exercised
 * directly.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Tests
{
    /// <summary>src/Web: "web" has the shipped settings; "web-allow" and "web-redirect" allow users
    /// unknown to the server and have the SharePoint web application at another URL, which only
    /// "web-redirect" names in WebApplication; "web-redirect" has an authentication domain too.</summary>
    [Collection("host")]
    public class WebFormsTests
    {
        private readonly Host host;

        public WebFormsTests(Host host)
        {
            this.host = host;
        }

        /// <summary>Posts the Login form as btnLogin does, with a code for the PIN from a new TURing image where a PIN is given.</summary>
        private HttpResponseMessage SignIn(string app, string source, string username, string password, string pin)
        {
            // Source is URL-encoded so that an absolute URL survives as one query value.
            string path = "/_forms/Login.aspx?Source=" + WebUtility.UrlEncode(source);
            // The form is read from the page first so that its own fields are posted back with the
            // sign-in values.
            Dictionary<string, string> form = Host.Fields(host.Text(app, path));
            // A null pin leaves txtOTC as the page gave it, for users signing in without a code.
            // An empty pin sends 0000, a wrong code. Any other pin first fetches an image to issue
            // the string, then sends the code.
            if (pin != null) {
                host.Send(app, "/_forms/SCImage.aspx?username=" + username);
                form["txtOTC"] = (pin == "") ? "0000" : host.Code(app, username, pin);
            }
            form["txtUsername"] = username;
            form["txtPassword"] = password;
            // btnLogin is set so that the post counts as a press of that button.
            form["btnLogin"] = "Sign in";
            return host.Send(app, path, form);
        }

        [Fact]
        public void CodeAndPasswordSignInAndGoToTheSource()
        {
            var response = SignIn("web", "/sites/home", "alice", "alice-pass", "1234");
            Assert.Equal("/sites/home", response.Headers.Location.OriginalString);
            Assert.StartsWith("PINSAFE=", Host.SetCookie(response, "PINSAFE"));
            Assert.StartsWith("FedAuth=", Host.SetCookie(response, "FedAuth"));
        }

        [Fact]
        public void WrongCodeOrPasswordSaysWhy()
        {
            // An empty pin means a wrong code, which gives the PINsafe message; a right code with
            // a wrong password gives the Sharepoint message and no FedAuth.
            Assert.Contains("PINsafe authentication failed.", Host.Body(SignIn("web", "/sites/home", "alice", "alice-pass", "")));
            var wrongPassword = SignIn("web", "/sites/home", "alice", "wrong-pass", "1234");
            Assert.Contains("Sharepoint authentication failed", Host.Body(wrongPassword));
            Assert.Null(Host.SetCookie(wrongPassword, "FedAuth"));
        }

        [Fact]
        public void SourceThatIsNotLocalIsNotFollowed()
        {
            var response = SignIn("web", "http://elsewhere.example/", "alice", "alice-pass", "1234");
            // A source off this site is not redirected to; a success page is shown instead.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Authentication succeeded", Host.Body(response));
        }

        [Fact]
        public void WebApplicationIsLookedUpByTheSiteThenByTheSetting()
        {
            // "web-allow" names no WebApplication, so the lookup by the site URL fails with this
            // message.
            Assert.Contains("Sharepoint web application \"http://127.0.0.1\" not found", Host.Body(SignIn("web-allow", "/sites/home", "erin", "erin-pass", null)));
            // erin is no user of the authentication server, so signs in without a code.
            var response = SignIn("web-redirect", "/sites/home", "erin", "erin-pass", null);
            // "web-redirect" goes through Authenticate.aspx and keeps the Source.
            Assert.Equal("/_layouts/Authenticate.aspx?Source=/sites/home", response.Headers.Location.OriginalString);
            Assert.StartsWith("FedAuth=", Host.SetCookie(response, "FedAuth"));
        }

        [Fact]
        public void FormFollowsTheSettings()
        {
            Assert.Contains("<script src=\"./pinsafe1.js\"", host.Text("web", "/_forms/Login.aspx"));
            Assert.Contains("<script src=\"./pinsafe2.js\"", host.Text("web-allow", "/_forms/Login.aspx"));
            string redirect = host.Text("web-redirect", "/_forms/Login.aspx");
            Assert.Contains("<script src=\"./pinsafe3.js\"", redirect);
            // Only "web-redirect" carries /other/ in its hidden hfRedirectUrl field.
            Assert.Equal("/other/", Host.Fields(redirect)["hfRedirectUrl"]);
        }

        [Fact]
        public void LogoffExpiresTheCookies()
        {
            var response = host.Send("web", "/_forms/Logoff.aspx", null, "PINSAFE=abc; FedAuth=def");
            // The dots in the pattern match any separator in the date. Only cookies that were sent
            // are expired, so a request without cookies sets no PINSAFE.
            Assert.Matches("expires=Thu, 01.Jan.1970", Host.SetCookie(response, "PINSAFE"));
            Assert.Matches("expires=Thu, 01.Jan.1970", Host.SetCookie(response, "FedAuth"));
            Assert.Null(Host.SetCookie(host.Send("web", "/_forms/Logoff.aspx"), "PINSAFE"));
            // Login gives the cookie the authentication domain, so the expired copy carries it too.
            Assert.Contains("domain=127.0.0.1", Host.SetCookie(host.Send("web-redirect", "/_forms/Logoff.aspx", null, "PINSAFE=abc"), "PINSAFE"));
        }

        [Fact]
        public void CheckUserSaysTrueOrFalse()
        {
            Assert.Equal("True", host.Text("web", "/_forms/CheckUser.aspx?username=alice"));
            Assert.Equal("False", host.Text("web", "/_forms/CheckUser.aspx?username=nobody"));
            // A missing username answers False, like an unknown one.
            Assert.Equal("False", host.Text("web", "/_forms/CheckUser.aspx"));
        }

        [Fact]
        public void TuringImageOfTheUser()
        {
            Assert.Equal("image/gif", host.Send("web", "/_forms/SCImage.aspx?username=alice").Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NotFound, host.Send("web", "/_forms/SCImage.aspx?username=nobody").StatusCode);
            // A session id the server does not know gives 404 even for a known user.
            Assert.Equal(HttpStatusCode.NotFound, host.Send("web", "/_forms/SCImage.aspx?username=alice&sessionid=nosuch").StatusCode);
        }
    }
}
