// Stand-in of the authentication server's client, with a plain stand-in of that server inside it.
// Users come from the file that the UsersFile setting names; each security string issued is
// appended, with its user and session id, to the file that the ChannelFile setting names, which
// stands in for the user's phone. Sessions, cookies and changed PINs live as long as the process.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace com.cydalix.pinsafe
{
    public class SwivelClient
    {
        // The key of each position of a security string: the code for PIN 1234 is the string's
        // first four characters, and a 0 in the PIN takes its tenth.
        private const string Positions = "1234567890";

        private class Session
        {
            public string Id, Username, SecurityString, Push;
        }

        private class User
        {
            public string Name, Password, Pin;
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private static readonly Dictionary<string, Session> latest = new Dictionary<string, Session>();
        private static readonly Dictionary<string, DateTime> cookies = new Dictionary<string, DateTime>();
        private static readonly Dictionary<string, string> changedPins = new Dictionary<string, string>();
        private static readonly SwivelClient webInstance = new SwivelClient(new SwivelSettings());

        public SwivelClient(SwivelSettings settings)
        {
            Settings = settings;
        }

        public static SwivelClient GetWebInstance()
        {
            return webInstance;
        }

        public SwivelSettings Settings { get; private set; }

        public static Image BlankImage { get { return new Bitmap(1, 1); } }

        /// <summary>
        /// Each line of the users file is name,password,PIN and then optional key=value fields:
        /// attribute values, push=accept|decline, and pin=the error or warning that the PIN state
        /// gives at sign-in. A changed PIN replaces the file's PIN and state.
        /// </summary>
        private List<User> ReadUsers(SwivelRequest request)
        {
            List<User> users = new List<User>();
            try {
                foreach (string line in File.ReadAllLines(Settings.UsersFile)) {
                    string[] fields = line.Split(',');
                    if (line.StartsWith("#") || fields.Length < 3) {
                        continue;
                    }
                    User user = new User { Name = fields[0].Trim(), Password = fields[1].Trim(), Pin = fields[2].Trim() };
                    foreach (string field in fields.Skip(3).Where(f => f.Contains("="))) {
                        user.Fields[field.Substring(0, field.IndexOf('=')).Trim()] = field.Substring(field.IndexOf('=') + 1).Trim();
                    }
                    lock (sync) {
                        if (changedPins.ContainsKey(user.Name)) {
                            user.Pin = changedPins[user.Name];
                            user.Fields.Remove("pin");
                        }
                    }
                    users.Add(user);
                }
            } catch (IOException e) {
                request.Error = "AGENT_ERROR_NO_SERVER: " + e.Message;
            }
            return users;
        }

        private User FindUser(SwivelRequest request, string username)
        {
            return ReadUsers(request).FirstOrDefault(u => u.Name.Equals(username, StringComparison.OrdinalIgnoreCase));
        }

        private bool Trusted(string clientIp)
        {
            return Settings.TrustedAddresses.Split(',').Any(a => a.Trim() == clientIp);
        }

        public bool CheckServers(bool checkAll)
        {
            return File.Exists(Settings.UsersFile);
        }

        public bool CheckClientIP(string clientIp)
        {
            return !Trusted(clientIp);
        }

        public bool CheckAuthenticationRequired(SwivelRequest request, string username, string clientIp)
        {
            return !Trusted(clientIp) && !(Settings.AllowNonPINsafeUsers && !UserExists(request, username));
        }

        public bool UserExists(SwivelRequest request, string username)
        {
            return FindUser(request, username) != null;
        }

        /// <summary>"default" for a plain username, else the first of the attributes that finds it, else "false".</summary>
        public string UserExistsByAttribute(SwivelRequest request, string username, string attributes)
        {
            if (UserExists(request, username)) {
                return "default";
            }
            string found = attributes.Split(',').Select(a => a.Trim()).FirstOrDefault(a => GetUsernameByAttribute(request, a, username) != null);
            return found ?? "false";
        }

        public string GetUsernameByAttribute(SwivelRequest request, string attribute, string value)
        {
            string field;
            User user = ReadUsers(request).FirstOrDefault(u => u.Fields.TryGetValue(attribute, out field) && field.Equals(value, StringComparison.OrdinalIgnoreCase));
            return (user == null) ? null : user.Name;
        }

        public bool CheckPassword(SwivelRequest request, string username, string password)
        {
            User user = FindUser(request, username);
            return user != null && user.Password == password;
        }

        public string RandomSessionId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Starts a session with a fresh security string and sends the string to the channel.</summary>
        private Session Issue(User user)
        {
            Session session = new Session { Id = RandomSessionId(), Username = user.Name };
            session.SecurityString = new string(Positions.OrderBy(c => Guid.NewGuid()).ToArray());
            lock (sync) {
                sessions[session.Id] = session;
                latest[user.Name] = session;
                Directory.CreateDirectory(Path.GetDirectoryName(Settings.ChannelFile));
                File.AppendAllText(Settings.ChannelFile, user.Name + " " + session.Id + " " + session.SecurityString + Environment.NewLine);
            }
            return session;
        }

        private Session IssueFor(SwivelRequest request, string username)
        {
            User user = FindUser(request, username);
            return (user == null) ? null : Issue(user);
        }

        private Session FindSession(string sessionId)
        {
            Session session;
            lock (sync) {
                return sessions.TryGetValue(sessionId ?? "", out session) ? session : null;
            }
        }

        /// <summary>A null session id, with no error, means the user is unknown.</summary>
        public string StartSession(SwivelRequest request, string username)
        {
            Session session = IssueFor(request, username);
            return (session == null) ? null : session.Id;
        }

        /// <summary>Asks the phone of the session's user, which answers as its push field says.</summary>
        public void StartPushRequest(string sessionId, ref int result)
        {
            Session session = FindSession(sessionId);
            User user = (session == null) ? null : FindUser(new SwivelRequest(), session.Username);
            if (user == null) {
                result = 404;
                return;
            }
            string answer;
            user.Fields.TryGetValue("push", out answer);
            session.Push = ("accept".Equals(answer)) ? "ACCEPTED" : ("decline".Equals(answer)) ? "DECLINED" : "PENDING";
            result = 200;
        }

        public string CheckPushStatus(string sessionId, out string contentType, out int status)
        {
            Session session = FindSession(sessionId);
            contentType = "text/plain";
            status = (session == null) ? 404 : 200;
            return (session == null) ? "" : session.Push ?? "PENDING";
        }

        private static string Code(string securityString, string pin)
        {
            return new string(pin.Select(d => securityString[Positions.IndexOf(d)]).ToArray());
        }

        /// <summary>Takes the user's latest security string, which no later check can use again.</summary>
        private string Spend(User user)
        {
            Session session;
            lock (sync) {
                if (!latest.TryGetValue(user.Name, out session)) {
                    return null;
                }
                latest.Remove(user.Name);
                return session.SecurityString;
            }
        }

        /// <summary>
        /// The code is the one for the user's PIN from the latest security string, or the id of a
        /// session whose push the user accepted, which counts once.
        /// </summary>
        public string Login(SwivelRequest request, string username, string password, string otc, DateTime expires)
        {
            User user = FindUser(request, username);
            if (user == null) {
                request.Error = request.Error ?? "AGENT_ERROR_NO_USER";
                return null;
            }
            Session pushed = FindSession(otc);
            bool codeOk;
            if (pushed != null && pushed.Username == user.Name && pushed.Push == "ACCEPTED") {
                lock (sync) {
                    codeOk = sessions.Remove(otc);
                }
            } else {
                string securityString = Spend(user);
                codeOk = securityString != null && Code(securityString, user.Pin) == otc;
            }
            if (!codeOk) {
                request.Error = "AGENT_ERROR_BAD_OTC";
                return null;
            }
            if (!String.IsNullOrEmpty(password) && password != user.Password) {
                request.Error = "AGENT_ERROR_BAD_PASSWORD";
                return null;
            }
            string pinState;
            if (user.Fields.TryGetValue("pin", out pinState)) {
                if (pinState.StartsWith("AGENT_ERROR")) {
                    request.Error = pinState;
                    return null;
                }
                request.Warnings.Add(pinState);
            }
            return GetCookie(username, expires);
        }

        public string LoginByAttribute(SwivelRequest request, string value, string attribute, string password, string otc, DateTime expires)
        {
            return Login(request, GetUsernameByAttribute(request, attribute, value), password, otc, expires);
        }

        public string GetCookie(string username, DateTime expires)
        {
            string cookie = Guid.NewGuid().ToString("N");
            lock (sync) {
                cookies[cookie] = expires;
            }
            return cookie;
        }

        public bool CookieValid(string cookie)
        {
            DateTime expires;
            lock (sync) {
                return cookies.TryGetValue(cookie, out expires) && expires > DateTime.Now;
            }
        }

        /// <summary>
        /// The old code must be the one for the current PIN; the new PIN is read back from the new
        /// code through the same security string. The plain old and new PINs are not taken here.
        /// </summary>
        public bool ChangePin(SwivelRequest request, string username, string oldPin, string newPin, string oldOtc, string newOtc)
        {
            User user = FindUser(request, username);
            string securityString = (user == null) ? null : Spend(user);
            if (securityString == null || Code(securityString, user.Pin) != oldOtc) {
                request.Error = "The OTC for the current PIN is not correct";
                return false;
            }
            if (newOtc.Length != 4 || newOtc.Any(c => securityString.IndexOf(c) < 0)) {
                request.Error = "The OTC for the new PIN is not valid";
                return false;
            }
            lock (sync) {
                changedPins[user.Name] = new string(newOtc.Select(c => Positions[securityString.IndexOf(c)]).ToArray());
            }
            return true;
        }

        /// <summary>The security string under the positions it stands for; a session id picks that session's string.</summary>
        public Image GetImage(SwivelRequest request, string sessionId, string username, out int status)
        {
            Session session = String.IsNullOrEmpty(sessionId) ? IssueFor(request, username) : FindSession(sessionId);
            status = (session == null) ? 404 : 200;
            return (session == null) ? null : Draw(Positions, session.SecurityString);
        }

        /// <summary>Sends a security string to the user's phone and draws a notice of it.</summary>
        public Image GetMessage(SwivelRequest request, string sessionId, string username, out int status)
        {
            Session session = IssueFor(request, username);
            status = (session == null) ? 404 : 200;
            return (session == null) ? null : Draw("Security string", "sent to phone");
        }

        /// <summary>A keypad whose keys 1 to 9 and 0 show the session's string in that order.</summary>
        public Image GetPinpadImageForSessionId(string sessionId, string padNo, out int status)
        {
            Session session = FindSession(sessionId);
            status = (session == null) ? 404 : 200;
            if (session == null) {
                return null;
            }
            string s = session.SecurityString;
            return Draw(s[0] + " " + s[1] + " " + s[2], s[3] + " " + s[4] + " " + s[5], s[6] + " " + s[7] + " " + s[8], "  " + s[9]);
        }

        private static Image Draw(params string[] lines)
        {
            Bitmap image = new Bitmap(200, 8 + 24 * lines.Length);
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = new Font(FontFamily.GenericMonospace, 14)) {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) {
                    g.DrawString(lines[i], font, Brushes.Black, 4, 4 + 24 * i);
                }
            }
            return image;
        }
    }
}
