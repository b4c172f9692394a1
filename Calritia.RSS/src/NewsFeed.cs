/*
 * Represents one subscribed feed. It downloads the feed text through AsyncTextfile, picks a parser
 * by searching that text, and keeps the result as a flat header dictionary plus an article list.
 * At construction, any cached copy under the application data folder is parsed first and the
 * status is set to Local. A later download replaces header and articles, caches the new text and
 * starts a one-time fetch of the feed image. Base status changes, image completion and article
 * read changes are re-raised as this class's own events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Calritia.RSS
{
    internal class NewsFeed : AsyncTextfile, INewsFeed
    {
        /// <summary>
        /// Flat header keyed by element name, with slash paths for nested values such as image/url.
        /// ParseContent replaces it wholesale; the properties below read and write keys in it and
        /// return an empty string when a key is missing.
        /// </summary>
        protected IDictionary<string, string> _header;
        /// <summary>
        /// Live article list. Articles hands out copies, while subclasses and ParseContent change
        /// this one.
        /// </summary>
        protected IList<INewsArticle> _articles;

        /// <summary>
        /// Set at most once per feed, by ObjectSource, to the shared AsyncImage for ImagePath.
        /// </summary>
        protected AsyncImage _image;

        /// <summary>
        /// The cast subscribes to the base class's StatusChanged, which this class hides with its
        /// own event. NewsFeed_StatusChanged re-raises each base change on the hiding event, so
        /// INewsFeed listeners see it.
        /// </summary>
        protected NewsFeed()
        {
            _header = new Dictionary<string, string>();
            _articles = new List<INewsArticle>();

            ((AsyncWebObject)this).StatusChanged += new EventHandler(NewsFeed_StatusChanged);
        }

        public NewsFeed(Uri url, PasswordRequestHandler prh)
            : this()
        {
            if (prh != null)
                RequestPassword = prh;
            URL = url;
            // Cached text is parsed before any download, so the feed shows its last content at
            // once. No download is started here.
            LoadContent();
        }

        #region INewsFeed Members

        public string Title
        {
            get
            {
                if (_header.ContainsKey("title")) 
                    return _header["title"];
                else
                    return "";
            }
            set { _header["title"] = value; }
        }

        public string Description
        {
            get
            {
                if (_header.ContainsKey("description"))
                    return _header["description"];
                else
                    return "";

            }
            set { _header["description"] = value; }
        }

        public string Author
        {
            get
            {
                // The author is kept under the RSS webMaster key, matching what ProduceFeed
                // writes.
                if (_header.ContainsKey("webMaster"))
                    return _header["webMaster"];
                else
                    return "";

            }
            set { _header["webMaster"] = value; }
        }

        public string Copyright
        {
            get
            {
                if (_header.ContainsKey("copyright"))
                    return _header["copyright"];
                else
                    return "";

            }
            set { _header["copyright"] = value; }
        }

        public string Language
        {
            get
            {
                if (_header.ContainsKey("language"))
                    return _header["language"];
                else
                    return "";

            }
            set { _header["language"] = value; }
        }

        public Uri ImagePath
        {
            get
            {
                // new Uri throws for text that is not an absolute URI, so an unusable image/url
                // makes this getter throw.
                if (_header.ContainsKey("image/url"))
                    return new Uri(_header["image/url"]);
                else
                    return null;
            }
            set { _header["image/url"] = value.ToString(); }
        }

        public string ImageFolder
        {
            get
            {
                // Returns the raw image/url text without parsing it as a Uri.
                if (_header.ContainsKey("image/url"))
                    return _header["image/url"];
                else
                    return "";
            }
        }

        public Image Image
        {
            get
            {
                if (_image == null) return null;


                return _image.Image;
            }
        }

        public INewsArticle this[string title]
        {
            get
            {
                // Iterates a copy and returns the first article whose title or ID equals the text,
                // or null.
                foreach (INewsArticle article in Articles)
                {
                    if (article.Title == title || article.ID == title) return article;
                }

                return null;
            }
        }

        public IList<INewsArticle> Articles
        {
            get { return new List<INewsArticle>(_articles); }
        }

        public int NumberUnreadArticles
        {
            get {
                int count = 0;
                foreach (INewsArticle article in Articles)
                {
                    if (!article.IsRead) count++;
                }

                return count;
            }
        }

        public int NumberUnreadArticlesInCategory(CATEGORY category)
        {
            int count = 0;
            foreach (INewsArticle article in Articles)
            {
                if (!article.IsRead)
                {
                    // A CATEGORY matches only when both Name and Domain are equal, by the struct's
                    // default field-by-field equality.
                    if (article.Categories.Contains(category))
                        count++;
                }
            }

            return count;
        }

        public void MarkAllRead()
        {
            List<string> readArticles = new List<string>();
            foreach (INewsArticle article in Articles)
            {
                // Only unread articles are collected, identified by IdOrTitle. They are passed on
                // together with the feed's Title.
                if (!article.IsRead)
                    readArticles.Add(((NewsArticle)article).IdOrTitle);
            }

            NewsFeeds.MarkMultipleRead(this.Title, readArticles);
        }

        public string Stylesheet
        {
            get { 
                if (_header.ContainsKey("Stylesheet")) 
                    return _header["Stylesheet"];
                else
                    return "";
            }
            set { _header["Stylesheet"] = value; }
        }

        private EventHandler ImageRetrievedEvent;

        /// <summary>
        /// Registers or unregisters a callback to be called when
        /// the image has been downloaded.
        /// </summary>
        public event EventHandler ImageRetrieved
        {
            // The accessors are synchronized on the instance, so handlers added or removed from
            // different threads are not lost. The events fire on whichever thread raises them,
            // which for download results is the response callback thread.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ImageRetrievedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ImageRetrievedEvent -= value;
            }
        }

        private ArticleChangedHandler ArticleChangedEvent;

        /// <summary>
        /// Registers or unregisters a callback to be called once the
        /// feed's articles have changed.
        /// </summary>
        public event ArticleChangedHandler ArticleChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ArticleChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ArticleChangedEvent -= value;
            }
        }

        private EventHandler StatusChangedEvent;

        /// <summary>
        /// Registers or unregisters a callback to be called once the
        /// feed's status has changed.
        /// </summary>
        public event EventHandler StatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                StatusChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                StatusChangedEvent -= value;
            }
        }

        private EventHandler UnreadCountChangedEvent;

        /// <summary>
        /// Registers or unregisters a callback to be called once the
        /// number of unread articles have changed.
        /// </summary>
        public event EventHandler UnreadCountChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                UnreadCountChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                UnreadCountChangedEvent -= value;
            }
        }

        #endregion

        public DateTime Expires
        {
            get {
                // Looked up by URL on each call rather than stored in the feed.
                return RegistrationChecker.Get(URL).Expiry;
            }
        }

        public void SortArticlesByDate()
        {
        }

        public REGISTRATION_STATUS RegistrationStatus
        {
            get
            {
                return RegistrationChecker.Get(URL).RegistrationStatus;
            }
        }

        public WEB_STATUS WebStatus
        {
            get
            {
                return Status;
            }
        }

        /// <summary>
        /// The email is recorded and checked before the download starts, because ParseContent reads
        /// RegistrationStatus while processing the response.
        /// </summary>
        void INewsFeed.Retrieve(string registrationEmail) {
            CheckRegistration(registrationEmail);
            base.Retrieve();
        }

        public void ChangeRegistrationEmail(string registrationEmail) {
            CheckRegistration(registrationEmail);
        }

        private void CheckRegistration(string registrationEmail) {
            RegistrationChecker.Get(URL).Email = registrationEmail;
            RegistrationChecker.Get(URL).Check();
        }

        protected override void ObjectSource(Stream data)
        {
            // The base stores the text only while the status is Processing. On a failed download
            // data is null and Text is left as it was.
            base.ObjectSource(data);
            // Every exception from parsing, caching or starting the image is swallowed here, so
            // onResponded still goes on to set Retrieved.
            try
            {
                // Parsing comes before caching, so text that no parser accepts throws before
                // SaveContent and never replaces the cache file.
                ParseContent(Text);
                SaveContent(Text);

                // The image is started once per feed. AsyncImage.Instance shares one object per
                // URL, so feeds with the same image URL subscribe to the same download.
                if (ImagePath != null && _image == null)
                {
                    this._image = AsyncImage.Instance(ImagePath);
                    this._image.ObjectRetrieved += new EventHandler(image_Retrieved);
                    this._image.Retrieve();
                }

            }
            catch (Exception)
            {
            }
        }
        private void ParseContent(string content)
        {
            IFeedParser parser = null;
            // Detection is a plain substring search in this order. Text containing both <rss and
            // <feed goes to RssParser, and iCalendar text wins over both.
            if (content.IndexOf("BEGIN:VCALENDAR") >= 0)
            {
                parser = new ICalParser(content);
            }
            else if (content.IndexOf("<rss") >= 0)
            {
                parser = new RssParser(content);
            }
            else if (content.IndexOf("<feed") >= 0)
            {
                parser = new AtomParser(content);
            }
            if (parser == null)
            {
                throw new ApplicationException("Parser not found for feed content");
            }

            _header = parser.Header;
            _articles = parser.Articles(this);
            // Only a download being processed is capped; cached text parsed by LoadContent at
            // construction is not, since the status is then not yet Processing. For example, 25
            // parsed articles keep the first 10 plus the notice, 11 in all, while 3 parsed
            // articles keep all 3 plus the notice.
            if (this.RegistrationStatus != REGISTRATION_STATUS.Registered && this.WebStatus == WEB_STATUS.Processing)
            {
                // only give the first 10 articles unless we're registered
                while (_articles.Count > 10)
                {
                    _articles.RemoveAt(_articles.Count - 1);
                }
                _articles.Add(NewsArticle.LicenceLimitArticle(this));
            }

            foreach (INewsArticle article in _articles)
            {
                // Each article, the notice included, raises UnreadCountChanged through
                // article_IsReadChanged when its read flag changes.
                article.IsReadChanged += new EventHandler(article_IsReadChanged);
            }
        }

        private void article_IsReadChanged(object sender, EventArgs e)
        {
            if (UnreadCountChangedEvent != null)
            {
                UnreadCountChangedEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The cache file name is the MD5 hex of the URL text, stored under
        /// ApplicationData\Calritia\, so each URL maps to one stable file.
        /// </summary>
        private string persistedFileName
        {
            get
            {
                if (URL == null) return "";

                MD5 md5 = System.Security.Cryptography.MD5.Create();
                string id = RegistrationChecker.BytesToHex(md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(URL.ToString())));
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calritia"), id + ".feed");
            }
        }

        private void image_Retrieved(object sender, EventArgs e)
        {
            if (ImageRetrievedEvent != null)
            {
                ImageRetrievedEvent(this, e);
            }
        }

        private void NewsFeed_StatusChanged(object sender, EventArgs e)
        {
            if (StatusChangedEvent != null)
            {
                StatusChangedEvent(this, EventArgs.Empty);
            }
        }

        internal void SaveContent(string content)
        {
            // Empty text is not written, so an empty download keeps the previous cache.
            // File.WriteAllText does not create folders, so the Calritia folder under application
            // data must already exist.
            if (content != "")
                File.WriteAllText(persistedFileName, content);
        }

        internal void LoadContent()
        {
            if (File.Exists(persistedFileName))
            {
                string content = File.ReadAllText(persistedFileName);
                if (content != "")
                {
                    // Unlike ObjectSource, nothing here catches parse errors, so a cache file that
                    // no parser recognises makes the constructor throw.
                    ParseContent(content);
                    // Local marks content that came from the cache rather than the network. It
                    // goes through SetStatus, though at construction no outside handler is
                    // attached yet.
                    SetStatus(WEB_STATUS.Local);
                }
            }
        }

        /// <summary>
        /// Raised by EditableNewsFeed after adding, removing or renaming an article, passing the
        /// affected article.
        /// </summary>
        protected void TriggerArticleChanged(INewsArticle article)
        {
            if (ArticleChangedEvent != null)
            {
                ArticleChangedEvent(this, article);
            }
        }
    }
}
