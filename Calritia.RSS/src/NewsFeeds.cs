using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using System.Threading;
using System.Reflection;

namespace Calritia.RSS
{
    /// <summary>
    /// The Collection of News Feeds. Static class. Accessing this is 
    /// always the first step in working with News Feeds via this API.
    /// </summary>
    public static class NewsFeeds
    {
        #region Delegates & Events

        /// <summary>
        /// The prototype for an event handler when one of the News Feeds changes whether 
        /// an article has been read or not.
        /// </summary>
        /// <param name="feedTitle">The title of the feed.</param>
        /// <param name="title">The ID of the accompanying article.</param>
        /// <param name="isRead">Whether the article has been read.</param>
        public delegate void IsReadChangedHandler(string feedTitle, string title, bool isRead);
        /// <summary>
        /// Fires when any of the indiviudal News Feeds have their read/unread status changed.
        /// </summary>
        public static event IsReadChangedHandler IsReadChanged;

        /// <summary>
        /// Fires when the collection of News Feeds changes.
        /// </summary>
        public static event EventHandler FeedListChanged;
        #endregion

        #region Load/Save methods
        /// <summary>
        /// Finds the URL of the News Feed with the given title.
        /// </summary>
        /// <param name="title">The title to search for.</param>
        /// <returns>The URL of the News Feed. The empty string is returned if a feed with that title cannot be found.</returns>
        public static string FindForTitle(string title)
        {
            // Searches the whole document, while the other lookups look only at direct feed
            // children of the root.
            XmlElement feed = (XmlElement)Document.SelectSingleNode("//feed[@title=" + XPathLiteral(title) + "]");
            if (feed == null)
                return "";
            return feed.GetAttribute("url");
        }


        /// <summary>
        /// Returns true if the given url is already a News Feed.
        /// </summary>
        /// <param name="feedUrl">The url to search for in the News Feed container.</param>
        public static bool ContainsNewsFeed(Uri feedUrl)
        {
            return Document.DocumentElement.SelectSingleNode("feed[@url=" + XPathLiteral(feedUrl) + "]") != null;
        }

        /// <summary>
        /// Caches one NewsFeed per URL for the life of the process, and adds a feed element to the
        /// file if none is there. The handler is attached only once, when the entry is first
        /// created.
        /// </summary>
        public static INewsFeed NewsFeed(Uri feedUrl)
        {
            if (!_newsFeeds.ContainsKey(feedUrl))
            {
                _newsFeeds[feedUrl] = new NewsFeed(feedUrl, null);
                _newsFeeds[feedUrl].StatusChanged += new EventHandler(NewsFeeds_StatusChanged);

                // This adds no "deleteable" attribute, unlike AddFeed.
                if (Document.DocumentElement.SelectSingleNode("feed[@url=" + XPathLiteral(feedUrl) + "]") == null)
                {
                    XmlElement n = Document.CreateElement("feed");
                    n.SetAttribute("url", feedUrl.ToString());
                    Document.DocumentElement.AppendChild(n);
                    Save();
                }
            }
            return _newsFeeds[feedUrl];
        }
        #endregion

        #region Collection Management
        /// <summary>
        /// The number of News Feeds in the container.
        /// </summary>
        public static int Count
        {
            get { return Document.DocumentElement.SelectNodes("feed").Count; }
        }

        /// <summary>
        /// An array of URLs of the News Feeds in the container.
        /// </summary>
        public static string[] URLs
        {
            get
            {
                XmlNodeList feeds = Document.DocumentElement.SelectNodes("feed");
                string[] feedUrls = new string[feeds.Count];

                for (int i = 0; i < feedUrls.Length; i++)
                    feedUrls[i] = ((XmlElement)feeds[i]).GetAttribute("url");

                return feedUrls;
            }
        }

        /// <summary>
        /// Determines if the given story has already been read.
        /// </summary>
        public static bool IsArticleRead(string feedTitle, string articleId)
        {
            XmlElement article;
            // Both parts are quoted through XPathLiteral, so titles or ids that contain quotes
            // still form a valid expression.
            article = (XmlElement)Document.DocumentElement.SelectSingleNode("feed[@title=" + XPathLiteral(feedTitle) + "]/" + "article[@uid=" + XPathLiteral(articleId) + "]");
            return article != null;
        }

        public static INewsFeed AddFeed(Uri url)
        {
            return AddFeed(url, true);
        }
        /// <summary>
        /// Adds the given News Feed to the container of News Feeds.
        /// </summary>
        /// <param name="url">The URL of the new News Feed.</param>
        /// <returns>The new News Feed.</returns>
        private static INewsFeed AddFeed(Uri url, bool deletable)
        {
            if (!ContainsNewsFeed(url))
            {
                XmlDocument doc = Document;
                XmlElement feedElement = doc.CreateElement("feed");
                feedElement.SetAttribute("url", url.ToString());
                // Written as "True" or "False" from bool.ToString(), to match the seeded file.
                feedElement.SetAttribute("deleteable", deletable.ToString());
                doc.DocumentElement.AppendChild(feedElement);
                Save();

                // The event fires only when the feed is new, but the cached NewsFeed is returned
                // either way.
                if (FeedListChanged != null)
                    FeedListChanged(null, EventArgs.Empty);
            }
            return NewsFeed(url);
        }

        internal static void SetFeedTitle(Uri url, string title)
        {
            XmlElement feedElement;
            feedElement = (XmlElement)Document.DocumentElement.SelectSingleNode("feed[@url=" + XPathLiteral(url.ToString()) + "]");
            if (feedElement != null && feedElement.GetAttribute("title") != title)
            {
                feedElement.SetAttribute("title", title);
                Save();
            }
        }

        /// <summary>
        /// Removes the given News Feed from the container of News Feeds.
        /// </summary>
        /// <param name="url">The News Feed to remove.</param>
        public static void DeleteFeed(Uri url)
        {
            if (ContainsNewsFeed(url))
            {
                XmlDocument doc = Document;
                XmlElement feedElement;
                feedElement = (XmlElement)doc.DocumentElement.SelectSingleNode("feed[@url=" + XPathLiteral(url) + "]");
                doc.DocumentElement.RemoveChild(feedElement);
                Save();

                if (FeedListChanged != null)
                    FeedListChanged(null, EventArgs.Empty);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Chosen from the entry assembly name. It falls back to "RssDeveloperPack" when there is
        /// no entry assembly, for example under some hosts.
        /// </summary>
        public static readonly string RESTRICTION_APP = DetermineRestrictionApp();
        private static string DetermineRestrictionApp()
        {
            try
            {
                if (System.Reflection.Assembly.GetEntryAssembly() != null)
                {
                    if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FeedTray"))
                        return "FeedTray";
                    if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FeedWrite"))
                        return "FeedWrite";
                    if (System.Reflection.Assembly.GetEntryAssembly().FullName.Contains("FeedWizard"))
                        return "FeedWizard";
                }
            }
            catch (Exception ex)
            {
            }
            return "RssDeveloperPack";
        }
        #endregion
        #region Methods

        internal static void MarkRead(string feedTitle, string articleId, bool isRead)
        {
            XmlDocument doc = Document;
            XmlElement feed;
            feed = (XmlElement)doc.DocumentElement.SelectSingleNode("feed[@title=" + XPathLiteral(feedTitle) + "]");
            if (feed != null)
            {
                XmlElement article;
                article = (XmlElement)feed.SelectSingleNode("article[@uid=" + XPathLiteral(articleId) + "]");
                // Marking an article again adds no duplicate element, but it still saves and
                // raises the event. Marking it unread removes its element.
                if (article == null && isRead)
                {
                    article = doc.CreateElement("article");
                    article.SetAttribute("uid", articleId);
                    feed.AppendChild(article);
                }
                else if (article != null && !isRead)
                    feed.RemoveChild(article);

                Save();
                if (IsReadChanged != null)
                    IsReadChanged(feedTitle, articleId, isRead);
            }
        }

        internal static void MarkMultipleRead(string feedTitle, IList<string> articleIds)
        {
            // An empty or null list does nothing. Otherwise the file is saved once for the whole
            // batch, and only the first id is reported in the event.
            if (articleIds != null && articleIds.Count > 0)
            {
                XmlDocument doc = Document;
                XmlElement feed = (XmlElement)doc.DocumentElement.SelectSingleNode("feed[@title=" + XPathLiteral(feedTitle) + "]");
                if (feed != null)
                {
                    foreach (string id in articleIds)
                    {

                        XmlElement article = (XmlElement)feed.SelectSingleNode("article[@uid=" + XPathLiteral(id) + "]");
                        if (article == null)
                        {
                            article = doc.CreateElement("article");
                            article.SetAttribute("uid", id);
                            feed.AppendChild(article);
                        }
                    }

                    Save();
                    if (IsReadChanged != null)
                        IsReadChanged(feedTitle, articleIds[0], true);
                }
            }
            
        }

        /// <summary>
        /// Drops read markers for articles the feed no longer has, which keeps the file from
        /// growing without end. It runs only after a successful retrieval.
        /// </summary>
        private static void RemoveOldArticles(INewsFeed feed)
        {
            XmlElement feedElement = (XmlElement)Document.DocumentElement.SelectSingleNode("feed[@url=" + XPathLiteral(feed.URL) + "]");

            if (feedElement != null)
            {
                List<XmlElement> badNodes = new List<XmlElement>();
                foreach (XmlElement article in feedElement.SelectNodes("article"))
                {
                    if (feed[article.GetAttribute("uid")] == null)
                        badNodes.Add(article);
                }
                foreach (XmlElement article in badNodes)
                    feedElement.RemoveChild(article);
                Save();
            }
        }

        public static INewsFeed LoadLocal(Uri filename)
        {
            return NewsFeed(filename);
        }

        public static IEditableNewsFeed LoadForEditing(Uri url, string registrationEmail, PasswordRequestHandler prh)
        {
            return new EditableNewsFeed(url, registrationEmail, prh);
        }

        public static IEditableNewsFeed CreateNewFeed()
        {
            return new EditableNewsFeed();
        }
        #endregion

        #region Private Methods
        static XmlDocument Document
        {
            get
            {
                // _doc is reset to null by the timer when another process writes the file, so the
                // next access reloads it. The local copy keeps such a reset from returning null.
                XmlDocument doc = _doc;
                if (doc == null)
                    _doc = doc = Load();
                return doc;
            }
        }

        private static void Save()
        {
            // Skips saving when nothing has been loaded yet, so no empty file is written.
            if (_doc != null)
            {
                lock (_newsFeeds)
                {
                    // _lastChanged is set on both sides of the write so the timer does not treat
                    // this process's own save as an outside change.
                    _lastChanged = DateTime.Now;
                    Document.Save(DocumentPath);
                    _lastChanged = DateTime.Now;
                }
            }
        }

        static XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(DocumentPath))
            {
                lock (_newsFeeds)
                {
                    doc.Load(DocumentPath);
                }
            }
            else
            {
                // On first run the default feed list is seeded in memory. It is written to disk
                // only on the first Save.
                doc.LoadXml(
                    "<feeds>\n" +
                    "<feed url=\"http://www.calritia.example/calritia.xml\" title=\"Calritia News\" deleteable=\"False\"/>\n" +
                    "<feed url=\"http://www.newstalkzb.co.nz/rssall.xml\" title=\"NewsTalkZB Latest\" deleteable=\"True\"/>\n" +
                    "<feed url=\"http://www.newstalkzb.co.nz/podcasts/newstalkipod.xml\" title=\"NewsTalkZB Podcasts\" deleteable=\"True\"/>\n" +
                    "<feed url=\"http://rss.news.yahoo.com/rss/oddlyenough\" title=\"Oddly Enough\" deleteable=\"True\"/>\n" +
                    "<feed url=\"http://rss.news.yahoo.com/rss/highestrated\" title=\"Highest Rated\" deleteable=\"True\"/>\n" +
                    "</feeds>");
            }
            //make sure calritia is always in there
            if (doc.DocumentElement.SelectSingleNode("feed[@url='http://www.calritia.example/calritia.xml']") == null)
            {
                XmlElement e = doc.CreateElement("feed");
                e.SetAttribute("url", "http://www.calritia.example/calritia.xml");
                e.SetAttribute("title", "Calritia News");
                doc.DocumentElement.AppendChild(e);
            }

            return doc;
        }


        private static void NewsFeeds_StatusChanged(object sender, EventArgs e)
        {
            INewsFeed feed = (INewsFeed)sender;

            if (feed.WebStatus == WEB_STATUS.Retrieved)
            {
                SetFeedTitle(feed.URL, feed.Title);
                RemoveOldArticles(feed);
            }
        }

        private static string XPathLiteral(object value)
        {
            string text = Convert.ToString(value);
            if (text.IndexOf('\'') < 0)
                return "'" + text + "'";
            if (text.IndexOf('"') < 0)
                return "\"" + text + "\"";
            // Both kinds of quote are present, so the text is split at each apostrophe and rebuilt
            // with concat. For example a'b"c becomes concat('a',"'",'b"c').
            return "concat('" + text.Replace("'", "',\"'\",'") + "')";
        }

        #endregion

        static XmlDocument _doc;


        static Dictionary<Uri, INewsFeed> _newsFeeds = new Dictionary<Uri, INewsFeed>();

        

        internal const string ANY = "any";

        /// <summary>
        /// Polls the file's timestamp every 200 ms, starting one second after the class is first
        /// used.
        /// </summary>
        static Timer timer = new Timer(new TimerCallback(timer_tick), null, 1000, 200);

        static void timer_tick(object state)
        {
            // When the file is newer than our last save or load, the cached document is dropped.
            // An edit already under way keeps to the document it began with, and its changes are
            // not saved.
            if (_lastChanged < File.GetLastWriteTime(DocumentPath))
            {
                _doc = null;
                _lastChanged = File.GetLastWriteTime(DocumentPath);
            }
        }

        static DateTime _lastChanged = DateTime.MinValue;
        private static string DocumentPath
        {
            get
            {
                // The file lives at %AppData%\Calritia\feeds.xml. The directory is created on
                // every access if it is missing.
                string filename = "Calritia";
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dirpath = Path.Combine(root, filename);
                if (!Directory.Exists(dirpath))
                    Directory.CreateDirectory(dirpath);

                return Path.Combine(dirpath, "feeds.xml");
            }
        }

    }
}
