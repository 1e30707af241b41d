/*
 * Xunit tests run the two PINsafe sign-in configurations, "login" and "push", through the shared
 * Host fixture. Each test sends requests with host.Text or host.Send, then checks redirect
 * locations, page bodies and Set-Cookie headers. A one-time code is taken with host.Code only
 * after a request that issues the user's string, either SessionStart.aspx or SCImage.aspx, and
 * every test keeps that order. Sign-in, push approval, PIN change and the helper pages under
 * /auth/swivel are each covered.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>src/PINsafeLogin: "login" has the shipped settings, "push" adds UsePush,
    /// AllowNonPINsafeUsers and EnableMultipleUsernames.</summary>
    [Collection("host")]
    public class LogonFilterTests
    {
        /// <summary>
        /// This is the Location the "login" app sends back when a code or password is refused. The
        /// push path at 89 uses a bare logon.aspx instead, and the one at 92 uses /owa/.
        /// </summary>
        private const string LogonRedirect = "/owa/auth/logon.aspx?replaceCurrent=1&reason=2&url=%2fowa%2f";
        private readonly Host host;

        public LogonFilterTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Builds the fields SwivelLogon.aspx takes. The destination /owa/ and flags 4 are what
        /// AssertPostedOn later expects to find again in the form that is posted on.
        /// </summary>
        private static Dictionary<string, string> Logon(string username, string password, string otc)
        {
            return new Dictionary<string, string> { { "destination", "/owa/" }, { "flags", "4" }, { "username", username }, { "password", password }, { "otc", otc } };
        }

        /// <summary>Starts a session for the user and signs in with the code that the PIN gives from its string.</summary>
        private HttpResponseMessage SignIn(string app, string username, string password, string pin)
        {
            // Starting the session first issues the string that host.Code then turns into a code
            // for the PIN.
            host.Text(app, "/auth/swivel/SessionStart.aspx?username=" + username);
            return host.Send(app, "/auth/SwivelLogon.aspx", Logon(username, password, host.Code(app, username, pin)));
        }

        private static void AssertPostedOn(HttpResponseMessage response, string cookie)
        {
            // A successful sign-in answers with a form that posts on to /owa/auth.owa rather than
            // a redirect. That form carries flags=4 from Logon and sets the named cookie.
            string body = Host.Body(response);
            Assert.Contains("<form action='/owa/auth.owa' method='post'>", body);
            Assert.Contains("<input type='hidden' name='flags' value='4'>", body);
            Assert.StartsWith(cookie + "=", Host.SetCookie(response, cookie));
        }

        [Fact]
        public void OneTimeCodeSignsInAndPostsTheFieldsOnToTheAuthPath()
        {
            AssertPostedOn(SignIn("login", "alice", "alice-pass", "1234"), "PINSAFE");
        }

        [Fact]
        public void WrongCodeOrPasswordGoesBackToTheLogonPage()
        {
            host.Text("login", "/auth/swivel/SessionStart.aspx?username=alice");
            // The session is started, but 0000 is sent instead of a real code, so only the code is
            // wrong here.
            var wrongCode = host.Send("login", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", "0000"));
            Assert.Equal(LogonRedirect, wrongCode.Headers.Location.OriginalString);
            Assert.Null(Host.SetCookie(wrongCode, "PINSAFE"));
            // SignIn starts a fresh session and sends a correct code, so only the password is
            // wrong in this second case.
            Assert.Equal(LogonRedirect, SignIn("login", "alice", "wrong-pass", "1234").Headers.Location.OriginalString);
        }

        [Fact]
        public void PinWarningPutsItsStatusInTheChangePinCookie()
        {
            var response = SignIn("login", "carol", "carol-pass", "1357");
            AssertPostedOn(response, "PINSAFE_CP");
            // The value is the digit 3 followed by 32 hex digits, unlike the expired case at 118,
            // which carries 1 and the username.
            Assert.Matches("^PINSAFE_CP=3[0-9a-f]{32};", Host.SetCookie(response, "PINSAFE_CP"));
        }

        [Fact]
        public void PushApprovalSignsIn()
        {
            // An empty otc on the "push" app sends a push request and returns a waiting page
            // instead of signing in.
            var waiting = host.Send("push", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", ""));
            Assert.Contains("Push request sent", Host.Body(waiting));
            // The waiting page's fields, including Username and SessionId, are reused as the form
            // for the second post.
            var form = Host.Fields(Host.Body(waiting));
            Assert.Equal("alice", form["Username"]);
            Assert.Equal("ACCEPTED", host.Text("push", "/auth/swivel/PushCheck.aspx?sessionid=" + form["SessionId"]));
            // The test posts the accepted state itself, with OTC set to the session id, once
            // PushCheck reports ACCEPTED.
            form["AuthState"] = "accepted";
            form["OTC"] = form["SessionId"];
            var response = host.Send("push", "/auth/SwivelLogon.aspx", form);
            AssertPostedOn(response, "PINSAFE");
            // The password given at the first post is carried through the push round trip into the
            // posted form.
            Assert.Contains("name='password' value='alice-pass'", Host.Body(response));
        }

        [Fact]
        public void PushDeclinedErrorOrWrongPasswordDoesNotSignIn()
        {
            // For this user PushCheck reports DECLINED, and the same form is then replayed with
            // each AuthState value.
            var form = Host.Fields(Host.Body(host.Send("push", "/auth/SwivelLogon.aspx", Logon("bob", "bob-pass", ""))));
            Assert.Equal("DECLINED", host.Text("push", "/auth/swivel/PushCheck.aspx?sessionid=" + form["SessionId"]));
            form["OTC"] = form["SessionId"];
            form["AuthState"] = "cancelled";
            // A cancelled state redirects to logon.aspx with no query, and an error state renders
            // an Error result in the page instead.
            Assert.Equal("/owa/auth/logon.aspx", host.Send("push", "/auth/SwivelLogon.aspx", form).Headers.Location.OriginalString);
            form["AuthState"] = "error";
            Assert.Contains("<p id=\"result\">Error</p>", Host.Body(host.Send("push", "/auth/SwivelLogon.aspx", form)));
            // With a wrong password the push app redirects to /owa/, not to LogonRedirect.
            Assert.Equal("/owa/", host.Send("push", "/auth/SwivelLogon.aspx", Logon("alice", "wrong-pass", "")).Headers.Location.OriginalString);
        }

        [Fact]
        public void UserUnknownToTheServerSignsInWithoutCodeWhereAllowed()
        {
            // The same unknown user with no code is posted on by "push" but sent back to the logon
            // page by "login".
            AssertPostedOn(host.Send("push", "/auth/SwivelLogon.aspx", Logon("erin", "erin-pass", "")), "PINSAFE");
            Assert.Equal(LogonRedirect, host.Send("login", "/auth/SwivelLogon.aspx", Logon("erin", "erin-pass", "")).Headers.Location.OriginalString);
        }

        [Fact]
        public void ValidCookieGoesStraightToTheLogonPath()
        {
            // The cookie value is taken from the Set-Cookie header up to the first semicolon.
            string cookie = Regex.Match(Host.SetCookie(SignIn("login", "alice", "alice-pass", "1234"), "PINSAFE"), "^PINSAFE=([^;]*)").Groups[1].Value;
            host.Text("login", "/auth/swivel/SessionStart.aspx?username=alice");
            string code = host.Code("login", "alice", "1234");
            // This request sends the earlier PINSAFE cookie together with a fresh, unused code.
            var response = host.Send("login", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", code), "PINSAFE=" + cookie + "; sessionid=1; caCookie=1");
            Assert.Equal(LogonRedirect, response.Headers.Location.OriginalString);
            // The code was not checked, so it still signs in.
            AssertPostedOn(host.Send("login", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", code)), "PINSAFE");
        }

        [Fact]
        public void ExpiredPinIsChangedAndTheNewPinCounts()
        {
            var expired = SignIn("login", "dave", "dave-pass", "9024");
            // The expired case sets PINSAFE_CP to 1 followed by the username.
            Assert.StartsWith("PINSAFE_CP=1dave;", Host.SetCookie(expired, "PINSAFE_CP"));
            // The redirect is an absolute URL, URL-encoded, and reason=1 gives the expired-PIN
            // page.
            string path = "/auth/swivel/ChangePIN.aspx?username=dave&redirect=http%3a%2f%2f127.0.0.1%2fowa%2f&reason=1";
            string page = host.Text("login", path);
            Assert.Contains("Your PIN has expired. Please change it before continuing to OWA", page);
            // The expired page offers no cancel button.
            Assert.DoesNotContain("name=\"cancel\"", page);
            var form = Host.Fields(page);
            Assert.Equal("dave", form["username"]);
            host.Text("login", "/auth/swivel/SessionStart.aspx?username=dave");
            // Old and new codes all come from one SessionStart, each computed from its own PIN.
            form["oldOTC"] = host.Code("login", "dave", "9024");
            form["newOTC"] = form["newOTC2"] = host.Code("login", "dave", "5678");
            // The PINSAFE_CP cookie from the expired sign-in is sent back with the change.
            var changed = host.Send("login", path, form, "PINSAFE_CP=1dave");
            Assert.Equal("http://127.0.0.1/owa/", changed.Headers.Location.OriginalString);
            // After the change, PINSAFE takes the value PINSAFE_CP had, and PINSAFE_CP is cleared
            // to empty. The new PIN 5678 then signs in at 132.
            Assert.StartsWith("PINSAFE=1dave;", Host.SetCookie(changed, "PINSAFE"));
            Assert.StartsWith("PINSAFE_CP=;", Host.SetCookie(changed, "PINSAFE_CP"));
            AssertPostedOn(SignIn("login", "dave", "dave-pass", "5678"), "PINSAFE");
        }

        [Fact]
        public void ChangePinChecksEachFieldAndTheOldCode()
        {
            // No username is in the query, so the form's username field is set per row below.
            string path = "/auth/swivel/ChangePIN.aspx?redirect=%2fowa%2f&reason=2";
            var form = Host.Fields(host.Text("login", path));
            // Columns are username, oldOTC, newOTC, newOTC2 and the expected result. Each row
            // breaks exactly one rule. Rows 1 to 4 send 1 and 2, which are not real codes, yet
            // they get the field messages rather than "not correct", so the field checks run
            // before the code is verified.
            var checks = new[] {
                new[] { "", "1", "2", "2", "Please enter your username" },
                new[] { "alice", "", "2", "2", "Please enter the OTC for the current PIN" },
                new[] { "alice", "1", "", "", "Please enter the OTC for the new PIN" },
                new[] { "alice", "1", "2", "3", "The OTCs for the new PIN do not match" },
                new[] { "alice", "0000", "2", "2", "The OTC for the current PIN is not correct" },
            };
            // One session serves every row, so the old code in row 5 is checked against the same
            // string.
            host.Text("login", "/auth/swivel/SessionStart.aspx?username=alice");
            foreach (string[] check in checks) {
                form["username"] = check[0];
                form["oldOTC"] = check[1];
                form["newOTC"] = check[2];
                form["newOTC2"] = check[3];
                Assert.Contains("<p id=\"result\">" + check[4] + "</p>", Host.Body(host.Send("login", path, form)));
            }
        }

        [Fact]
        public void ChangePinCancelsUnlessThePinHasExpired()
        {
            string path = "/auth/swivel/ChangePIN.aspx?username=carol&redirect=http%3a%2f%2f127.0.0.1%2fowa%2f&reason=2";
            string page = host.Text("login", path);
            Assert.Contains("Your PIN will expire within the next 24 hours", page);
            var form = Host.Fields(page);
            form["cancel"] = "Cancel";
            // With reason=2, cancel redirects and copies the sent PINSAFE_CP value, 3abc, into
            // PINSAFE.
            var cancelled = host.Send("login", path, form, "PINSAFE_CP=3abc");
            Assert.Equal("http://127.0.0.1/owa/", cancelled.Headers.Location.OriginalString);
            Assert.StartsWith("PINSAFE=3abc;", Host.SetCookie(cancelled, "PINSAFE"));
            path = path.Replace("reason=2", "reason=1");
            form = Host.Fields(host.Text("login", path));
            // The cancel field is added by hand here, since the expired page has no such button.
            form["cancel"] = "Cancel";
            Assert.Contains("You must change it before continuing to OWA", Host.Body(host.Send("login", path, form, "PINSAFE_CP=1carol")));
        }

        [Fact]
        public void CheckClientGivesTheSettingsFlags()
        {
            // The expected strings are compared whole, so any change to either app's settings
            // changes them.
            Assert.Equal("<html><body><p>101101100</p></body></html>", host.Text("login", "/auth/swivel/CheckClient.aspx"));
            Assert.Equal("<html><body><p>111101111</p></body></html>", host.Text("push", "/auth/swivel/CheckClient.aspx"));
        }

        [Fact]
        public void CheckUserTellsWhetherTheUserExists()
        {
            // The push app answers default for a plain name, mail for an address looked up by
            // attribute, and false for an unknown user.
            Assert.Equal("<html><body><p>default</p></body></html>", host.Text("push", "/auth/swivel/CheckUser.aspx?username=alice"));
            Assert.Equal("<html><body><p>mail</p></body></html>", host.Text("push", "/auth/swivel/CheckUser.aspx?username=alice%40example.com"));
            Assert.Equal("<html><body><p>false</p></body></html>", host.Text("push", "/auth/swivel/CheckUser.aspx?username=nobody"));
            // Without AllowNonPINsafeUsers every user is reported.
            Assert.Equal("<html><body><p>true</p></body></html>", host.Text("login", "/auth/swivel/CheckUser.aspx?username=nobody"));
        }

        [Fact]
        public void SessionStartGivesTheSessionOfTheUser()
        {
            string sessionId = host.Text("login", "/auth/swivel/SessionStart.aspx?username=alice");
            // Element 1 of what host.Channel gives is the user's session id.
            Assert.Equal(host.Channel("login", "alice")[1], sessionId);
            // Looking the user up by the mail attribute reaches the same session as the plain
            // username.
            string bobSession = host.Text("push", "/auth/swivel/SessionStart.aspx?username=bob%40example.com&attribute=mail");
            Assert.Equal(host.Channel("push", "bob")[1], bobSession);
        }

        [Fact]
        public void SessionStartForAnUnknownUser()
        {
            // For an unknown user, "login" still returns a 32-hex-digit session id, while "push"
            // returns an empty body.
            Assert.Matches("^[0-9a-f]{32}$", host.Text("login", "/auth/swivel/SessionStart.aspx?username=nobody"));
            Assert.Equal("", host.Text("push", "/auth/swivel/SessionStart.aspx?username=nobody"));
        }

        [Fact]
        public void ImageOfTheUserIssuesTheStringThatSignsIn()
        {
            // No SessionStart precedes this code; fetching the image is what issues the string.
            var image = host.Send("login", "/auth/swivel/SCImage.aspx?username=alice");
            Assert.Equal("image/gif", image.Content.Headers.ContentType.MediaType);
            AssertPostedOn(host.Send("login", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", host.Code("login", "alice", "1234"))), "PINSAFE");
        }

        [Fact]
        public void ImageAsMessageByAttributeOrWithoutUser()
        {
            var message = host.Send("login", "/auth/swivel/SCImage.aspx?username=alice&type=message");
            Assert.Equal("image/gif", message.Content.Headers.ContentType.MediaType);
            AssertPostedOn(host.Send("login", "/auth/SwivelLogon.aspx", Logon("alice", "alice-pass", host.Code("login", "alice", "1234"))), "PINSAFE");
            // The session id is read before the image request so a change can be detected.
            string before = host.Text("push", "/auth/swivel/SessionStart.aspx?username=alice");
            Assert.Equal(HttpStatusCode.OK, host.Send("push", "/auth/swivel/SCImage.aspx?username=alice%40example.com&attribute=mail").StatusCode);
            // The image request by mail attribute replaced the user's session, so element 1 no
            // longer matches.
            Assert.NotEqual(before, host.Channel("push", "alice")[1]);
            // An unknown user gets 404, but a request with no username still gets a GIF.
            Assert.Equal(HttpStatusCode.NotFound, host.Send("login", "/auth/swivel/SCImage.aspx?username=nobody").StatusCode);
            var blank = host.Send("login", "/auth/swivel/SCImage.aspx");
            Assert.Equal("image/gif", blank.Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void PinpadOfASession()
        {
            string sessionId = host.Text("login", "/auth/swivel/SessionStart.aspx?username=alice");
            Assert.Equal("image/png", host.Send("login", "/auth/swivel/SCPinpad.aspx?padno=1&sessionid=" + sessionId).Content.Headers.ContentType.MediaType);
            // A session id the server does not know gets 404.
            Assert.Equal(HttpStatusCode.NotFound, host.Send("login", "/auth/swivel/SCPinpad.aspx?padno=1&sessionid=nosuch").StatusCode);
        }

        [Fact]
        public void PushCheckGivesTheStatusOfASession()
        {
            string sessionId = host.Text("push", "/auth/swivel/SessionStart.aspx?username=alice");
            var pending = host.Send("push", "/auth/swivel/PushCheck.aspx?sessionid=" + sessionId);
            Assert.Equal("text/plain", pending.Content.Headers.ContentType.MediaType);
            // A fresh push session reports PENDING as plain text.
            Assert.Equal("PENDING", Host.Body(pending));
            Assert.Equal(HttpStatusCode.NotFound, host.Send("push", "/auth/swivel/PushCheck.aspx?sessionid=nosuch").StatusCode);
            // With no sessionid parameter the page answers NO_SESSION_ID rather than 404.
            Assert.Equal("NO_SESSION_ID", host.Text("push", "/auth/swivel/PushCheck.aspx"));
        }
    }
}
