/*
 * Tracks whether an email is registered for a feed URL, sharing one checker per key through a
 * locked static map. Get returns the shared instance, and Email must be set before Check. Check
 * marks file URLs and the fixed host as registered at once; otherwise it sends the email, URL,
 * assembly version and app name to a remote check page. When the reply arrives,
 * check_ObjectRetrieved hashes those values with today's UTC date and compares the hash with the
 * reply text, setting the status and an optional expiry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Reflection;

namespace Calritia.RSS
{
    internal class RegistrationChecker
    {
        /// <summary>
        /// Keyed by RectifiedURL, so for the three app names listed there every URL shares the
        /// single "any" entry.
        /// </summary>
        private static Dictionary<string, RegistrationChecker> CHECKERS = new Dictionary<string, RegistrationChecker>();

        private readonly string _url;
        private string _email;
        private DateTime _expiry = DateTime.MaxValue;
        private REGISTRATION_STATUS _regStatus = REGISTRATION_STATUS.NotChecked;

        private RegistrationChecker(Uri url) {
	        _url = url.ToString();
        }

        public static RegistrationChecker Get(Uri url) {
	        lock (CHECKERS) {
		        if (!CHECKERS.ContainsKey(RectifiedURL(url))) {
			        RegistrationChecker checker = new RegistrationChecker(url);
			        CHECKERS[RectifiedURL(url)] = checker;
		        }
		        return (CHECKERS[RectifiedURL(url)]);
	        }
        }

        public event EventHandler Registration_Checked;

        public string URL { get { return (_url); } }

        public string Email {
	        get { return (_email); }
	        // Changing the email resets the status to NotChecked so the next Check queries again;
	        // setting the same value keeps the earlier result.
	        set {
		        if (_email != value)
			        _regStatus = REGISTRATION_STATUS.NotChecked;
		        _email = value;
	        }
        }

        public REGISTRATION_STATUS RegistrationStatus {
	        get {
		        // An empty or null email reports NotChecked whatever status is stored.
		        if (_email == "" || _email == null)
			        return (REGISTRATION_STATUS.NotChecked);
		        return (_regStatus);
	        }
        }

        public DateTime Expiry { get { return (_expiry); } }

        public void Check() {
	        UriBuilder urlbuilder = new UriBuilder(URL);
	        if (urlbuilder.Scheme != Uri.UriSchemeFile && urlbuilder.Host != "www.calritia.com") {

		        if (_email == null || _email == "")
			        _regStatus = REGISTRATION_STATUS.NotChecked;
		        else if (_regStatus == REGISTRATION_STATUS.NotChecked) {
			        _regStatus = REGISTRATION_STATUS.Checking;

			        AsyncTextfile textFile = new AsyncTextfile();
			        textFile.ObjectRetrieved += new EventHandler(check_ObjectRetrieved);
			        textFile.Retrieve(new Uri(
				        "http://www.calritia.com/check.php?email="+
				        Email+
				        "&url="+
				        URL+
				        "&version="+
				        Assembly.GetExecutingAssembly().GetName().Version.ToString()+
				        "&app="+
				        NewsFeeds.RESTRICTION_APP
				        )
				        );
		        }
	        } else {
		        _regStatus = REGISTRATION_STATUS.Registered;
		        _expiry = DateTime.MaxValue;


		        // Registration_Checked is raised only on this immediate path, not after a remote
		        // reply.
		        if (Registration_Checked != null)
			        Registration_Checked(this, EventArgs.Empty);
	        }
        }

        void check_ObjectRetrieved(object sender, EventArgs e) {
	        if (URL.Contains("www.calritia.com")) {
		        _expiry = DateTime.MaxValue;
		        _regStatus = REGISTRATION_STATUS.Registered;
		        return;
	        }
	        AsyncTextfile atf = (AsyncTextfile)sender;
	        // Email and URL are cut back out of the request address, each taken between its
	        // "name=" and the next "&"; the url value ends cleanly because the version parameter
	        // always follows it.
	        int emailStart = atf.URL.ToString().IndexOf("email=");
	        string email = atf.URL.ToString().Substring(emailStart+6, atf.URL.ToString().IndexOf("&", emailStart+6)-emailStart-6);
	        int urlStart = atf.URL.ToString().IndexOf("url=");
	        string url = atf.URL.ToString().Substring(urlStart+4, atf.URL.ToString().IndexOf("&", urlStart+4)-urlStart-4);
	        // Day, abbreviated month and year of the current UTC day, so a reply matches only on
	        // the same UTC day it was computed for.
	        string date = DateTime.Now.ToUniversalTime().ToString("dd MMM yyyy");

	        string str = email+url+NewsFeeds.RESTRICTION_APP+date;
	        MD5CryptoServiceProvider md5Hash = new MD5CryptoServiceProvider();
	        // The input is uppercased and right-padded with '*' to 256 characters before ASCII
	        // encoding and hashing.
	        byte[] hash = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(str.ToUpper().PadRight(256, '*')));

	        string computedHash = BytesToHex(hash);

	        string regStr = atf.Text;
	        // A null reply leaves the status at Checking.
	        if (regStr != null) {
		        // The reply is the hash, optionally followed by "<br>" and an expiry date; an
		        // unparsable date leaves _expiry unchanged.
		        int breakIndex = regStr.IndexOf("<br>");
		        if (breakIndex >= 0) {
			        try {
				        _expiry = DateTime.Parse(regStr.Substring(breakIndex + 4));
			        } catch (Exception) {}
			        regStr = regStr.Substring(0, breakIndex);
		        }

		        if (regStr == computedHash)
			        _regStatus = REGISTRATION_STATUS.Registered;
		        else
			        _regStatus = REGISTRATION_STATUS.NotRegistered;
	        }
        }

        internal static string BytesToHex(byte[] hash) {
	        // Each byte becomes two uppercase hex digits, e.g. 0x0A gives "0A", so a 16-byte MD5
	        // yields 32 characters.
	        StringBuilder sInput = new StringBuilder(hash.Length * 2);
	        for (int i = 0; i < hash.Length; i++)
		        sInput.Append(hash[i].ToString("X2"));
	        return (sInput.ToString());
        }

        private static string RectifiedURL(Uri url) {
	        // For these app names all URLs map to one key, so a single registration covers every
	        // feed.
	        if (NewsFeeds.RESTRICTION_APP == "FeedTray" || NewsFeeds.RESTRICTION_APP == "FeedWrite" || NewsFeeds.RESTRICTION_APP == "FeedWizard")
		        return ("any");
	        return (url.ToString());
        }
    }
}
