/*
 * Keeps the user's list of news-feed URLs, their titles and per-article read flags in one XML
 * document under the user's application-data folder, and caches registration results for feed
 * URLs. Instance loads the document lazily. Methods that add or remove feeds save it and clear the
 * cached instance, so the next Instance access reloads from disk and the exposed URL list is
 * rebuilt. CheckRegistration either answers from the static cache or starts an AsyncTextfile
 * request, whose completion handler check_ObjectRetrieved verifies the response against a locally
 * computed hash. It then stores the outcome for RegistrationStatus and RegistrationExpiry to read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using Calritia.RSS.Controls;
using System.Reflection;
using System.Collections.ObjectModel;

namespace Calritia.RSS
{
    public class NewsFeeds : ReadOnlyCollection<string>, IDisposable
    {
        #region delegates

        /// <summary>
        /// Raised by MarkRead after the document is saved, with the same feed title, article title
        /// and flag it was given.
        /// </summary>
        public delegate void IsReadChangedHandler(string feedTitle, string title, bool isRead);

        /// <summary>
        /// Callback carried in AsyncTextfile.Tag so check_ObjectRetrieved can report the result of
        /// a request.
        /// </summary>
        private delegate void CheckReponse(string url, REGISTRATION_STATUS status, DateTime expiry);

        #endregion

        /// <summary>
        /// CheckRegistration calls Retrieve on this before every registration lookup.
        /// </summary>
        public readonly VersionChecker CalritiaVersions = new VersionChecker(@"http://www.calritia.example/versions.xml");

        #region events

        public event IsReadChangedHandler IsReadChanged;

        public event EventHandler FeedListChanged;

        #endregion

        #region attributes

        internal const string ANY = "any";

        /// <summary>
        /// Static and shared by all instances; it stays ANY until the first CheckRegistration call
        /// replaces it with an application name taken from the entry assembly.
        /// </summary>
        internal static string RESTRICTION_APP = ANY;
        /// <summary>
        /// Root element is feeds; each feed child carries url, title and deleteable attributes and
        /// may hold article children with title and IsRead attributes. The constructor replaces
        /// this initial empty document.
        /// </summary>
        private readonly XmlDocument feeds = new XmlDocument();

        private struct STATUS_AND_EXPIRY
        {
            public REGISTRATION_STATUS Status;
            public DateTime Expiry;

            public STATUS_AND_EXPIRY(REGISTRATION_STATUS status, DateTime expiry)
            {
                Status = status;
                Expiry = expiry;
            }
        }

        /// <summary>
        /// Static cache of registration results, keyed by feed URL, or by ANY when the application
        /// name is not the developer-pack one.
        /// </summary>
        private static Dictionary<string, STATUS_AND_EXPIRY>
            _registration = new Dictionary<string, STATUS_AND_EXPIRY>();

        /// <summary>
        /// Sent in the registration query string and also part of the text that is hashed when
        /// checking the reply.
        /// </summary>
        private static string _email = @"your@email.here";

        #endregion

        #region construction etc

        /// <summary>
        /// The URL list becomes the fixed contents of the read-only collection, so Contains and
        /// enumeration reflect the document as it was when loaded, not later edits.
        /// </summary>
        private NewsFeeds(IList<string> list, XmlDocument doc)
            : base(list)
        {
            feeds = doc;
        }

        /// <summary>
        /// Reads feeds.xml if present, or else starts from a document holding only the built-in
        /// feed. In both cases it appends the built-in feed if missing, then collects every feed
        /// url in document order.
        /// </summary>
        private static NewsFeeds ReadNewsFeeds()
        {
            string hauDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         @"Calritia");
            // Created here so the later Save to the same folder has somewhere to write.
            if (!Directory.Exists(hauDir))
                Directory.CreateDirectory(hauDir);
            XmlDocument doc = new XmlDocument();
            if (File.Exists(Path.Combine(hauDir, @"feeds.xml")))
            {
                doc.Load(Path.Combine(hauDir, @"feeds.xml"));
            }
            else
            {
                doc.LoadXml(@"<feeds><feed url=""http://www.calritia.example/calritia.xml"" title=""Calritia News""/></feeds>");
            }

            // The built-in feed added here has no deleteable attribute, which DeleteFeed treats as
            // deletable and GetFeedDeleteability reports as false.
            if (doc.DocumentElement.SelectSingleNode("feed[@url='http://www.calritia.example/calritia.xml']") == null)
            {
                XmlElement el = doc.CreateElement("feed");
                el.SetAttribute("url", "http://www.calritia.example/calritia.xml");
                el.SetAttribute("title", "Calritia News");
                doc.DocumentElement.AppendChild(el);
            }

            List<string> list = new List<string>();
            foreach (XmlElement elFeed in doc.GetElementsByTagName("feed"))
            {
                list.Add(elFeed.GetAttribute("url"));
            }

            return new NewsFeeds(list, doc);
        }

        #endregion

        #region static additions

        private static NewsFeeds NEWSFEEDS;

        /// <summary>
        /// Loads on first access, and again after any method that sets NEWSFEEDS to null; callers
        /// holding an older instance keep its old URL list.
        /// </summary>
        public static NewsFeeds Instance
        {
            get
            {
                if (NEWSFEEDS == null)
                {
                    NEWSFEEDS = ReadNewsFeeds();
                }
                return NEWSFEEDS;
            }
        }

        internal static INewsFeed FromFile(string filename)
        {
            return NewsFeed.FromFile(filename);
        }

        public string RegisteredEmail
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        private void CheckByURL(string url, CheckReponse checkResponse)
        {
        }

        /// <summary>
        /// Runs when an AsyncTextfile request finishes. If the request URL is already cached it
        /// replays that entry. Otherwise it pulls email and url back out of the query string,
        /// builds the expected hash and classifies the reply. It stores the result under the
        /// extracted url and invokes the callback in Tag.
        /// </summary>
        private void check_ObjectRetrieved(object sender, EventArgs e)
        {
            AsyncTextfile check = (AsyncTextfile)sender;
            if (_registration.ContainsKey(check.URL))
            {
                // we have already worked this one out
                ((CheckReponse)check.Tag).Invoke(check.URL, _registration[check.URL].Status, 
                    _registration[check.URL].Expiry);
            }
            else
            {
                // Each value is read up to the next ampersand, so email and url must each be
                // followed by another parameter. For example, "?email=a@b&url=x&version=..." gives
                // email "a@b" and url "x".
                int p = check.URL.IndexOf(@"email=");
                string email = check.URL.Substring(p + 6, check.URL.IndexOf("&", p + 6) - p - 6);
                int q = check.URL.IndexOf(@"url=");
                string url = check.URL.Substring(q + 4, check.URL.IndexOf("&", q + 4) - q - 4);

                // The day is taken in UTC, so the expected hash changes at UTC midnight, not local
                // midnight.
                DateTime now = DateTime.Now;
                now = now.ToUniversalTime();
                string day = now.ToString(@"dd MMM yyyy");
                string text = email + url + RESTRICTION_APP + day;
                MD5CryptoServiceProvider hash = new MD5CryptoServiceProvider();
                // The text is upper-cased and right-padded with asterisks to 256 characters before
                // ASCII encoding and MD5. The 16-byte digest becomes 32 uppercase hex characters.
                byte[] valu = hash.ComputeHash(Encoding.ASCII.GetBytes(text.ToUpper().PadRight(256, '*')));
                string retVal = BytesToHex(valu);

                // A null reply records nothing and invokes no callback. Otherwise the reply is a
                // hash, optionally followed by "<br>" and an expiry date.
                string t = check.Text;
                if (t != null)
                {
                    int i = t.IndexOf("<br>");
                    DateTime expiry = DateTime.MinValue;
                    if (i >= 0)
                    {
                        try
                        {
                            // An unparsable date is swallowed and the expiry stays
                            // DateTime.MinValue.
                            expiry = DateTime.Parse(t.Substring(i + 4));
                        }
                        catch (Exception) { }
                        t = t.Substring(0, i);
                    }

                    // A matching hash means Registered with the parsed expiry. URLs containing the
                    // site name are recorded as Registered with MaxValue whether or not the hash
                    // matches.
                    if (t == retVal)
                    {
                        if (!url.Contains(@"calritia"))
                        {
                            _registration[url] = new STATUS_AND_EXPIRY(
                                REGISTRATION_STATUS.Registered, expiry);
                        }
                        else
                        {
                            _registration[url] = new STATUS_AND_EXPIRY(
                                REGISTRATION_STATUS.Registered, DateTime.MaxValue);
                        }
                    }
                    else
                    {
                        if (!url.Contains(@"calritia"))
                        {
                            // A mismatched reply shorter than 38 characters gives NotRegistered
                            // with no expiry. A longer one has characters 19 to 37 parsed as the
                            // expiry, and a failed TryParse leaves DateTime.MinValue.
                            if (t.Length < 38)
                            {
                                _registration[url] = new STATUS_AND_EXPIRY(
                                    REGISTRATION_STATUS.NotRegistered, DateTime.MinValue);
                            }
                            else
                            {
                                DateTime exp;
                                DateTime.TryParse(t.Substring(19,19), out exp);
                                _registration[url] = new STATUS_AND_EXPIRY(
                                    REGISTRATION_STATUS.NotRegistered, exp);
                            }
                        }
                        else
                        {
                            _registration[url] = new STATUS_AND_EXPIRY(
                                REGISTRATION_STATUS.Registered, DateTime.MaxValue);
                        }
                    }

                    if (check.Tag is CheckReponse)
                    {
                        ((CheckReponse)check.Tag).Invoke(url, _registration[url].Status,
                            _registration[url].Expiry);
                    }
                }
            }

        }

        /// <summary>
        /// Two uppercase hex digits per byte, so 0x0A becomes "0A" and a 16-byte hash becomes 32
        /// characters.
        /// </summary>
        private string BytesToHex(byte[] hash)
        {
            System.Text.StringBuilder sb =
                new System.Text.StringBuilder(hash.Length * 2);

            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stores the result in the static cache; used both as the async callback and for answers
        /// already known.
        /// </summary>
        private void Checker_Response(string url, REGISTRATION_STATUS status, DateTime expiry)
        {
            _registration[url] = new STATUS_AND_EXPIRY(status, expiry);
        }

        /// <summary>
        /// Unless the application is the developer pack, every URL maps to the shared ANY entry. A
        /// URL that has never been checked returns NotChecked.
        /// </summary>
        internal REGISTRATION_STATUS RegistrationStatus(string url)
        {
            if (RESTRICTION_APP != "RssDeveloperPack")
                url = ANY;
            if (_registration.ContainsKey(url))
                return _registration[url].Status;
            else
                return REGISTRATION_STATUS.NotChecked;
        }

        /// <summary>
        /// Uses the same ANY key mapping as RegistrationStatus and returns DateTime.MinValue when
        /// nothing is cached.
        /// </summary>
        internal DateTime RegistrationExpiry(string url)
        {
            if (RESTRICTION_APP != "RssDeveloperPack")
                url = ANY;
            if (_registration.ContainsKey(url))
                return _registration[url].Expiry;
            else
                return DateTime.MinValue;
        }

        /// <summary>
        /// The application name is resolved only once. When the entry assembly name contains both
        /// markers, the FeedWrite test runs last and wins. Unmatched names keep the developer-pack
        /// name, which keeps per-URL cache keys.
        /// </summary>
        internal void CheckRegistration(string url)
        {
            CalritiaVersions.Retrieve();
            
            #region Work out what application we are running in

            AsyncTextfile check;
            if (RESTRICTION_APP == ANY)
            {
                RESTRICTION_APP = "RssDeveloperPack";
                if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FeedTray"))
                    RESTRICTION_APP = "FeedTray";
                if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FeedWrite"))
                    RESTRICTION_APP = "FeedWrite";
            }

            #endregion

            // The advert URL skips the lookup and is recorded as Registered, expiring today, under
            // its own key.
            if (url == @"http://www.calritia.example/MonthlyAdvert.php")
            {
                Checker_Response(url, REGISTRATION_STATUS.Registered, DateTime.Today);
            }
            else
            {

                // The mapping to ANY happens before the cache test and before the query, so
                // non-developer-pack applications make at most one request per process while
                // results stay cached.
                if (RESTRICTION_APP != "RssDeveloperPack")
                    url = ANY;
                if (_registration.ContainsKey(url))
                {
                    // we have already worked this one out
                    Checker_Response(url, _registration[url].Status, _registration[url].Expiry);
                }
                else
                {
                    // get the registration from our database
                    check = new AsyncTextfile();
                    check.Tag = new CheckReponse(Checker_Response);
                    check.ObjectRetrieved += new EventHandler(check_ObjectRetrieved);
                    // The request runs asynchronously, so RegistrationStatus returns NotChecked
                    // until check_ObjectRetrieved has stored a result.
                    check.Retrieve(@"http://www.calritia.example/check.php?email=" + _email
                        + @"&url=" + url + @"&version=" +
                        Assembly.GetExecutingAssembly().GetName().Version.ToString() + @"&app=" + RESTRICTION_APP);
                }
            }
        }

        #endregion

        #region object additions

        internal string FindForTitle(string title)
        {
            // Searches feed elements at any depth, unlike the other lookups, which search only
            // children of the root. Returns an empty string when no title matches.
            XmlElement el = (XmlElement)feeds.SelectSingleNode(@"//feed[@title=" + XPathLiteral(title) + "]");
            if (el == null)
                return @"";
            else
                return el.GetAttribute(@"url");
        }

        /// <summary>
        /// Only an article element whose IsRead attribute is exactly "True" counts as read; a
        /// missing feed or article gives false.
        /// </summary>
        internal bool IsRead(string feedTitle, string article)
        {
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@title=" + XPathLiteral(feedTitle) + "]");
            if(el != null) 
            { 
                XmlElement artEl = (XmlElement)el.SelectSingleNode(@"article[@title=" + XPathLiteral(article) + "]");
                if (artEl == null) return false;
                return artEl.GetAttribute(@"IsRead") == @"True";
            }
            // it must be muxed so return false as all old items will be marked as read
            return false;
        }

        /// <summary>
        /// Titles come back in document order, and an unknown feed title yields an empty list.
        /// </summary>
        internal IList<string> Articles(string feedTitle)
        {
            IList<string> result = new List<string>();
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@title=" + XPathLiteral(feedTitle) + "]");
            if (el != null)
            {
                foreach (XmlElement artEl in el.SelectNodes(@"article"))
                {
                    result.Add(artEl.GetAttribute("title"));
                }
            }
            return result;
        }

        public string[] ToArray()
        {
            string[] result = new string[Count];
            CopyTo(result, 0);
            return result;
        }

        /// <summary>
        /// Appends a deletable, untitled feed for each new URL. It removes each loaded URL absent
        /// from the array unless marked deleteable "False". It then restores the built-in feed as
        /// non-deletable if it is gone.
        /// </summary>
        public void UpdateListFromArray(string[] feedURLs)
        {
            XmlElement el = null;
            foreach (string url in feedURLs)
            {
                if (!Contains(url))
                {
                    el = feeds.CreateElement(@"feed");
                    el.SetAttribute(@"url", url);
                    el.SetAttribute(@"deleteable", @"True");
                    feeds.DocumentElement.AppendChild(el);

                }
            }
            // Iterates the read-only snapshot, not the XML, so removing elements here does not
            // disturb the loop.
            foreach (string url in this)
            {
                if (Array.IndexOf(feedURLs, url) < 0)
                {
                    el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
                    if (el.GetAttribute(@"deleteable") != @"False")
                    {
                        feeds.DocumentElement.RemoveChild(el);
                    }
                }
            }
            if (feeds.DocumentElement.SelectSingleNode("feed[@url='http://www.calritia.example/calritia.xml']") == null)
            {
                XmlElement el1 = feeds.CreateElement("feed");
                el1.SetAttribute("url", "http://www.calritia.example/calritia.xml");
                el1.SetAttribute("title", "Calritia News");
                el1.SetAttribute("deleteable", "False");
                feeds.DocumentElement.AppendChild(el1);
            }
            Save();
            // Clearing the singleton makes the next Instance read the saved file, because this
            // object's URL list cannot change.
            NEWSFEEDS = null;
            if (FeedListChanged != null)
            {
                FeedListChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing when the URL is already in the loaded list; otherwise saves, clears the
        /// singleton and raises FeedListChanged.
        /// </summary>
        public void AddFeed(string url, string feedTitle, bool deletable)
        {
            if (!Contains(url))
            {
                XmlElement el = feeds.CreateElement(@"feed");
                el.SetAttribute(@"url", url);
                el.SetAttribute(@"title", feedTitle);
                el.SetAttribute(@"deleteable", deletable.ToString());
                feeds.DocumentElement.AppendChild(el);
                Save();
                NEWSFEEDS = null;
                if (FeedListChanged != null)
                {
                    FeedListChanged(this, EventArgs.Empty);
                }

            }
        }

        /// <summary>
        /// Saves only when the title actually changes, which avoids rewriting the file on repeated
        /// identical updates.
        /// </summary>
        internal void SetFeedTitle(string url, string title)
        {
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
            if (el != null && el.GetAttribute(@"title") != title)
            {
                el.SetAttribute(@"title", title);
                Save();
            }
        }

        internal string GetFeedTitle(string url)
        {
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
            if (el != null)
                return el.GetAttribute(@"title", @"");
            else
                return @"";
        }

        internal void SetFeedDeleteability(string url, bool value)
        {
            if (Contains(url))
            {
                XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
                el.SetAttribute(@"deleteable", value.ToString());
                Save();
            }
        }

        /// <summary>
        /// Returns true for URLs not in the loaded list, and for listed feeds only when the
        /// attribute is exactly "True".
        /// </summary>
        internal bool GetFeedDeleteability(string url)
        {
            if (Contains(url))
            {
                XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
                return el.GetAttribute(@"deleteable") == @"True";
            } 
            return true;
        }

        /// <summary>
        /// Removes the feed unless deleteable is exactly "False", so a feed without the attribute
        /// can be deleted.
        /// </summary>
        internal void DeleteFeed(string url)
        {
            if (Contains(url))
            {
                XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@url=" + XPathLiteral(url) + "]");
                if (el.GetAttribute(@"deleteable") != @"False")
                {
                    feeds.DocumentElement.RemoveChild(el);
                    Save();
                    NEWSFEEDS = null;
                    if (FeedListChanged != null)
                    {
                        FeedListChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the article element on first marking. Nothing is saved or raised when the feed
        /// title is unknown.
        /// </summary>
        internal void MarkRead(string feedTitle, string article, bool isRead)
        {
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@title=" + XPathLiteral(feedTitle) + "]");
            if (el != null)
            {
                XmlElement artEl = (XmlElement)el.SelectSingleNode(@"article[@title=" + XPathLiteral(article) + "]");
                if (artEl == null)
                {
                    artEl = feeds.CreateElement(@"article");
                    artEl.SetAttribute(@"title", article);
                    el.AppendChild(artEl);
                }
                artEl.SetAttribute(@"IsRead", isRead ? @"True" : @"False");
                Save();
                if (IsReadChanged != null)
                {
                    IsReadChanged(feedTitle, article, isRead);
                }
            }
        }

        internal void RemoveArticle(string feedTitle, string article)
        {
            XmlElement el = (XmlElement)feeds.DocumentElement.SelectSingleNode(@"feed[@title=" + XPathLiteral(feedTitle) + "]");
            if (el != null)
            {
                XmlElement artEl = (XmlElement)el.SelectSingleNode(@"article[@title=" + XPathLiteral(article) + "]");
                if (artEl != null)
                {
                    el.RemoveChild(artEl);
                    Save();
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposing writes the current document to disk without releasing any other resource.
        /// </summary>
        public void Dispose()
        {
            Save();
        }

        #endregion

        /// <summary>
        /// Quotes a value for an XPath expression, whichever quotes it holds.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // Picks whichever quote the value lacks. A value holding both, such as a'b"c, becomes
            // concat('a',"'",'b"c').
            if (value.IndexOf('\'') < 0)
                return "'" + value + "'";
            if (value.IndexOf('"') < 0)
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Writes to the same path ReadNewsFeeds loads from, creating the folder if it was removed
        /// since loading.
        /// </summary>
        private void Save()
        {
            string hauDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         @"Calritia");
            if (!Directory.Exists(hauDir))
                Directory.CreateDirectory(hauDir);
            feeds.Save(Path.Combine(hauDir, @"feeds.xml"));
        }
    }

}
