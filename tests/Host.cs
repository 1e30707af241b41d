/*
 * Starts the web applications under test for the xunit tests and lets those tests drive them. The
 * constructor copies each source folder into a fresh temporary folder and overwrites appSettings
 * in each copy's web.config. It then passes a port and folder for each copy to run serve and polls
 * each copy until it answers. Tests call Send or Text by copy name, read the security strings
 * issued to a user from that copy's channel file, and pick cookies and form fields out of
 * responses. Dispose stops the host and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test class in the host collection shares one Host, built before the first of them and
    /// disposed after the last; with parallel runs disabled above, no two tests reach the copies at
    /// once.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>
    /// Starts the host once through ./run serve, on copies of the two web applications, each with
    /// settings of its own (name, source, then setting and value pairs) and its own channel file.
    /// </summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// A row's index fixes its port, FirstPort plus the index, so push listens on 18181 and web
        /// on 18182.
        /// </summary>
        private static readonly string[][] Apps = {
            new[] { "login", "PINsafeLogin" },
            new[] { "push", "PINsafeLogin", "UsePush", "true", "AllowNonPINsafeUsers", "true", "EnableMultipleUsernames", "true" },
            new[] { "web", "Web" },
            new[] { "web-allow", "Web", "AllowNonPINsafeUsers", "true", "SharePointWebApplicationUrl", "http://sharepoint.example" },
            new[] { "web-redirect", "Web", "AllowNonPINsafeUsers", "true", "SharePointWebApplicationUrl", "http://sharepoint.example",
                "WebApplication", "http://sharepoint.example", "RedirectUrl", "/other/", "AuthUrl", "/_layouts/Authenticate.aspx",
                "AuthenticationDomain", "127.0.0.1" },
        };
        private const int FirstPort = 18180;

        private readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        private readonly string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Redirects and cookies are left to the tests, so a 302 and its Set-Cookie headers come
        /// back as sent, and cookies go only where a test passes them.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        private readonly Process process;

        public Host()
        {
            string args = Path.Combine(root, "run") + " serve";
            for (int i = 0; i < Apps.Length; i++) {
                string app = Path.Combine(dir, Apps[i][0]);
                Copy(Path.Combine(root, "src", Apps[i][1]), app);
                XDocument config = XDocument.Load(Path.Combine(app, "web.config"));
                // Every copy also gets UsersFile, pointed at the one users file under stubs.
                var settings = new List<string>(Apps[i].Skip(2)) { "UsersFile", Path.Combine(root, "stubs", "PINsafe", "users.txt") };
                for (int s = 0; s < settings.Count; s += 2) {
                    // First throws when the copied web.config has no add element with that key, so
                    // a setting can only change a value the config already lists.
                    config.Root.Element("appSettings").Elements("add").First(e => (string)e.Attribute("key") == settings[s]).SetAttributeValue("value", settings[s + 1]);
                }
                config.Save(Path.Combine(app, "web.config"));
                args += " " + (FirstPort + i) + " " + app;
            }
            process = Process.Start(new ProcessStartInfo("bash", args) { UseShellExecute = false });
            foreach (string[] app in Apps) {
                // Each copy in turn gets up to 240 waits of half a second, about two minutes.
                for (int tries = 0; !Ready(app[0]); tries++) {
                    if (tries == 240) {
                        throw new TimeoutException(app[0] + " did not start");
                    }
                    Thread.Sleep(500);
                }
            }
        }

        private bool Ready(string app)
        {
            try {
                // Any status but 502 Bad Gateway counts as started; a failed connection comes out
                // of Send as an AggregateException and counts as not ready.
                return Send(app, "/").StatusCode != HttpStatusCode.BadGateway;
            } catch (AggregateException) {
                return false;
            }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            // The source's obj and App_Data folders are not copied, so each copy starts without
            // the App_Data folder that Channel later reads.
            foreach (string sub in Directory.GetDirectories(from).Where(d => Path.GetFileName(d) != "obj" && Path.GetFileName(d) != "App_Data")) {
                Copy(sub, Path.Combine(to, Path.GetFileName(sub)));
            }
        }

        public void Dispose()
        {
            // TERM goes to the bash process, which then has up to ten seconds to exit before the
            // folder is deleted.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(10000);
            Directory.Delete(dir, true);
        }

        /// <summary>A GET, or a POST of the form where one is given, to one of the copies.</summary>
        public HttpResponseMessage Send(string app, string pathAndQuery, IDictionary<string, string> form = null, string cookies = null)
        {
            // An unknown name gives index -1 and so port 18179.
            int port = FirstPort + Array.FindIndex(Apps, a => a[0] == app);
            var request = new HttpRequestMessage((form == null) ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:" + port + pathAndQuery);
            if (form != null) {
                request.Content = new FormUrlEncodedContent(form);
            }
            if (cookies != null) {
                request.Headers.Add("Cookie", cookies);
            }
            return http.SendAsync(request).Result;
        }

        public string Text(string app, string pathAndQuery)
        {
            return Send(app, pathAndQuery).Content.ReadAsStringAsync().Result;
        }

        /// <summary>The user's latest line in the copy's channel file: user, session id, security string.</summary>
        public string[] Channel(string app, string user)
        {
            // Last throws when the user has no line yet, that is, before any security string was
            // issued to them.
            return File.ReadAllLines(Path.Combine(dir, app, "App_Data", "channel.txt")).Last(l => l.StartsWith(user + " ")).Split(' ');
        }

        /// <summary>The one-time code that the PIN gives from the user's latest security string.</summary>
        public string Code(string app, string user, string pin)
        {
            string securityString = Channel(app, user)[2];
            // Each PIN digit picks the character at its position, with 0 meaning the tenth: from
            // 7391028456, the PIN 1203 gives 7369.
            return new string(pin.Select(d => securityString["1234567890".IndexOf(d)]).ToArray());
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>The whole Set-Cookie header of the named cookie, or null.</summary>
        public static string SetCookie(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            return response.Headers.TryGetValues("Set-Cookie", out values) ? values.FirstOrDefault(v => v.StartsWith(name + "=")) : null;
        }

        /// <summary>The fields that a browser posts with a page's form, but for its submit buttons.</summary>
        public static Dictionary<string, string> Fields(string html)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*>")) {
                string name = Attribute(input.Value, "name");
                if (name != null && Attribute(input.Value, "type") != "submit") {
                    // A later input with the same name replaces an earlier one, and an input
                    // without a value posts an empty one.
                    fields[name] = Attribute(input.Value, "value") ?? "";
                }
            }
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // The attribute needs whitespace before it and a quoted value; the value is
            // HTML-decoded, so &amp; gives &.
            Match match = Regex.Match(tag, "\\s" + name + "=['\"]([^'\"]*)['\"]");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }
    }
}
