// Stand-in of the authentication server client's settings: each property is the web
// application's web.config appSetting of the same name.
using System;
using System.Configuration;
using System.IO;
using System.Web;

namespace com.cydalix.pinsafe
{
    public class SwivelSettings
    {
        protected static string Get(string name)
        {
            return ConfigurationManager.AppSettings[name] ?? "";
        }

        protected internal static bool Flag(string name)
        {
            return "true".Equals(Get(name), StringComparison.OrdinalIgnoreCase);
        }

        // A file setting is relative to the web application's folder unless it is absolute.
        private static string AppFile(string name)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath ?? "", Get(name));
        }

        public string LogonPath { get { return Get("LogonPath"); } }
        public string AuthPath { get { return Get("AuthPath"); } }
        public string OwaPath { get { return Get("OwaPath"); } }
        public string CurrentVersion { get { return Get("CurrentVersion"); } }
        public int IdleTimeSecs { get { return Int32.Parse(Get("IdleTimeSecs")); } }
        public bool UsePush { get { return Flag("UsePush"); } }
        public bool CheckPassword { get { return Flag("CheckPassword"); } }
        public bool RedirectChangePin { get { return Flag("RedirectChangePin"); } }
        public bool FilterEnabled { get { return Flag("FilterEnabled"); } }
        public bool AllowNonPINsafeUsers { get { return Flag("AllowNonPINsafeUsers"); } }
        public bool ShowTURing { get { return Flag("ShowTURing"); } }
        public bool ShowMessage { get { return Flag("ShowMessage"); } }
        public bool AutoShow { get { return Flag("AutoShow"); } }
        public bool ShowPinpad { get { return Flag("ShowPinpad"); } }
        public bool ShowChangePin { get { return Flag("ShowChangePin"); } }
        public bool EnableMultipleUsernames { get { return Flag("EnableMultipleUsernames"); } }
        /// <summary>The attribute names, comma separated, that a username may be given by.</summary>
        public string UserAttributes { get { return Get("UserAttributes"); } }

        // The stand-in server's own settings.
        public string UsersFile { get { return AppFile("UsersFile"); } }
        public string ChannelFile { get { return AppFile("ChannelFile"); } }
        public string TrustedAddresses { get { return Get("TrustedAddresses"); } }
    }
}
