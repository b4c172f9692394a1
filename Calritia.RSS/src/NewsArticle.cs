/*
 * Represents one feed article whose fields live in a string dictionary keyed by feed element names
 * such as "title", "guid", "pubDate", "link" and "category/<domain>". Most setters also restamp
 * "pubDate" with the current local time. Read state is not stored here: it is read and written
 * through NewsFeeds, keyed by the parent feed's title and IdOrTitle. An image enclosure is fetched
 * asynchronously when the article is built from parsed values, and a comments feed is fetched on
 * demand by RefreshWfwComments; each completion raises ImageChanged or wfwCommentsChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Net;
using System.Drawing;
using System.Diagnostics;
using System.Security;
using Calritia.RSS;

namespace Calritia.RSS
{
    internal abstract class NewsArticle : INewsArticle
    {
        /// <summary>
        /// Element-name-to-text map behind nearly every accessor; a missing key reads as the empty
        /// string.
        /// </summary>
        protected readonly IDictionary<string, string> _values;
        /// <summary>
        /// Enclosures kept in the article's own list, so later changes to the list passed in are
        /// not seen here.
        /// </summary>
        protected readonly IList<INewsEnclosure> _enclosures;
        /// <summary>
        /// Set only when an image enclosure was found at construction; Image returns null while it
        /// is null.
        /// </summary>
        protected readonly AsyncImage _img;

        protected readonly NewsFeed _parentFeed;
        public AsyncTextfile _asyncComments;
        /// <summary>
        /// Null until the first comments download parses, and it stays null when parsing fails.
        /// </summary>
        protected List<COMMENT> _wfwComments = null;

        /// <summary>
        /// Starts a blank article with a placeholder title, a fresh GUID and the current time as
        /// pubDate.
        /// </summary>
        internal NewsArticle(NewsFeed parent)
        {
            this._values = new Dictionary<string, string>();
            this._values.Add("title", "New Article");
            this._values.Add("guid", Guid.NewGuid().ToString());
            this._values.Add("pubDate", DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss"));

            this._enclosures = new List<INewsEnclosure>();

            this._parentFeed = parent;
        }

        /// <summary>
        /// The chained constructor runs first, and its default title, guid and pubDate are then
        /// dropped along with its dictionary, so an article built from values has only the keys the
        /// caller supplied.
        /// </summary>
        internal NewsArticle(NewsFeed parent, IDictionary<string, string> values, IList<INewsEnclosure> enclosures)
            : this(parent)
        {
            // The caller's dictionary is kept by reference, not copied, so setters on this article
            // write into it.
            this._values = values;
            this._enclosures = new List<INewsEnclosure>(enclosures);


            // ImageURL reads the enclosures, so they must be assigned before this check; the
            // download starts at once and ImageChanged fires when it ends.
            if (ImageURL != null && _img==null)
            {
                _img = AsyncImage.Instance(ImageURL);
                _img.ObjectRetrieved += new EventHandler(_img_ObjectRetrieved);
                _img.Retrieve();
            }

        }

        #region Event Handling
        public event EventHandler TitleChanged;
        public event EventHandler IsReadChanged;
        public event EventHandler wfwCommentsChanged;
        public event EventHandler ImageChanged;
        #endregion


        #region Accessors
        
        public string Title
        {
            get 
            {
                if (_values.ContainsKey("title"))
                    return _values["title"];
                else
                    return "";
            }
            set
            {
                _values["title"] = value;
                // Changing any field moves the publication date to now; only the title setter
                // raises an event.
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
                if (TitleChanged != null)
                    TitleChanged(this, EventArgs.Empty);
            }
        }

        public string Description
        {
            get
            {
                if (_values.ContainsKey("description"))
                    return _values["description"];
                else
                    return "";
            }
            set
            {
                _values["description"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        public string Author
        {
            get
            {
                if (_values.ContainsKey("author"))
                    return _values["author"];
                else
                    return "";
            }
            set
            {
                _values["author"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Builds a new read-only list on each call by scanning every key that starts with
        /// "category".
        /// </summary>
        public IList<CATEGORY> Categories
        {
            get 
            {
                List<CATEGORY> l = new List<CATEGORY>();
                foreach (string s in _values.Keys)
                {
                    if (s.StartsWith("category"))
                    {
                        // A bare "category" key gets "default"; otherwise the 9 characters
                        // "category/" are cut, so key "category/RequiresRestart" yields
                        // "RequiresRestart" paired with the key's value.
                        if (s == "category")
                            l.Add(new CATEGORY("default", _values[s]));
                        else
                            l.Add(new CATEGORY(s.Substring(9), _values[s]));
                    }
                }
                return l.AsReadOnly();
            }
        }

        public string Link
        {
            get
            {
                if (_values.ContainsKey("link"))
                    return _values["link"];
                else
                    return "";
            }
            set
            {
                _values["link"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Derived from the stored text on every read, not cached.
        /// </summary>
        public DateTime PublicationDate
        {
            get 
            {
                if (_values.ContainsKey("pubDate"))
                {
                    try
                    {
                        // Text that DateTime.Parse cannot read, like a missing key, gives
                        // DateTime.MinValue rather than an exception.
                        return DateTime.Parse(_values["pubDate"]);
                    }
                    catch (Exception ex)
                    {
                        return DateTime.MinValue;
                    }
                }
                else
                    return DateTime.MinValue;
            }
        }

        public string ID
        {
            get
            {
                if (_values.ContainsKey("guid"))
                    return _values["guid"];
                else
                    return "";
            }
            set
            {
                _values["guid"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        public IList<INewsEnclosure> Enclosures
        {
            get 
            {
                // Returns a read-only copy, so callers cannot change the article's enclosures
                // through it.
                return new List<INewsEnclosure>(_enclosures).AsReadOnly();

            }
        }

        public global::System.Drawing.Image Image
        {
            get
            {
                if (_img == null)
                    return null;
                return _img.Image;
            }
        }

        /// <summary>
        /// Picks the first enclosure whose media type starts with "image" and whose size is below
        /// 500000; for enclosures audio/mpeg, image/jpeg of 800000 and image/png of 20000, the
        /// PNG's URL is returned, and null comes back when none qualifies.
        /// </summary>
        public Uri ImageURL
        {
            get
            {
                if (Enclosures.Count == 0)
                    return null;
                foreach (INewsEnclosure e in Enclosures)
                {
                    if (e.MediaType.StartsWith("image")
                        && e.Size < 500000) // HACK: prevent downloading THE BIG PICTURES
                    {
                        return e.URL;
                    }
                }
                return null;
            }
        }

        public bool IsRead
        {
            get
            {
                // Read means NewsFeeds holds an article element with this IdOrTitle under a feed
                // element titled like the parent feed.
                return NewsFeeds.IsArticleRead(_parentFeed.Title, this.IdOrTitle);
            }
            set
            {
                // IsReadChanged is raised here even when NewsFeeds finds no feed element with the
                // parent's title and records nothing.
                NewsFeeds.MarkRead(_parentFeed.Title, this.IdOrTitle, value);
                if (IsReadChanged != null)
                    IsReadChanged(this, EventArgs.Empty);
            }
        }

        public string wfwCommentsURL
        {
            get
            {
                if (_values.ContainsKey("wfw:comment"))
                    return _values["wfw:comment"];
                else
                    return "";
            }
            set
            {
                _values["wfw:comment"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        public string wfwCommentRssURL
        {
            get
            {
                if (_values.ContainsKey("wfw:commentRss"))
                    return _values["wfw:commentRss"];
                else
                    return "";
            }
            set
            {
                _values["wfw:commentRss"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        public string CommentsURL
        {
            get
            {
                if (_values.ContainsKey("comments"))
                    return _values["comments"];
                else
                    return "";
            }
            set
            {
                _values["comments"] = value;
                _values["pubDate"] = DateTime.Now.ToString("dddd, dd MMM yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Null means no comments have been parsed yet, as distinct from a parsed feed with no
        /// items.
        /// </summary>
        public IList<COMMENT> wfwComments
        {
            get
            {
                if (_wfwComments == null)
                    return null;
                return _wfwComments.AsReadOnly();
            }
        }

        public void RefreshWfwComments()
        {
            // Only one download runs at a time. The completion handler sets the field back to null
            // so a refresh can run again. new Uri throws when wfwCommentRssURL is empty, before
            // the field is set.
            if (_asyncComments == null)
            {
                Uri url = new Uri(wfwCommentRssURL);
                _asyncComments = new AsyncTextfile();
                _asyncComments.Retrieve(url, new EventHandler(wfwComments_Retrieved));
            }
        }
        
        #endregion

        #region  Public Methods

        #region IEditable
        

        public INewsFeed ContainingNewsFeed
        {
            get { return _parentFeed; }
        }

        /// <summary>
        /// Does nothing when no comment URL is set. Title, sender address and parent feed URL are
        /// escaped before being placed in the XML text; the comment itself goes in through
        /// InnerText, which XmlDocument escapes when writing.
        /// </summary>
        public void MakeWfwComment(string comment, string fromEmail)
        {
            if (wfwCommentsURL != "")
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(
                    "<?xml version=\"1.0\" encoding='utf-8'?>" +
                    "<item>" +
                    "  <title>" + SecurityElement.Escape(Title) + "</title>" +
                    "  <author>" + SecurityElement.Escape(fromEmail) + "</author>" +
                    "  <link>" + SecurityElement.Escape(Convert.ToString(_parentFeed.URL)) + "</link>" +
                    "  <description></description>" +
                    "</item> ");
                XmlElement e = (XmlElement)xmldoc.SelectSingleNode("//description");
                e.InnerText = comment;
                WebClient client = new WebClient();

                // The body is sent as UTF-8, as the declaration says. Network errors from
                // UploadData reach the caller.
                byte[] response =
                client.UploadData(wfwCommentsURL, "POST", Encoding.UTF8.GetBytes(xmldoc.OuterXml));

                string s = System.Text.Encoding.UTF8.GetString(response);
                // Nothing from the reply reaches the caller; it is only passed to
                // Debugger.WriteLine.
                Debugger.WriteLine(s);
            }

        }

        #endregion

        /// <summary>
        /// Key used for read tracking: the guid unless it is empty or "No ID", otherwise the title,
        /// so articles without a guid that share a title also share one read state.
        /// </summary>
        internal string IdOrTitle
        {
            get
            {
                if (ID != "" && ID != "No ID")
                    return ID;
                else
                    return Title;
            }
        }

        /// <summary>
        /// A plain cast; it throws InvalidCastException when the concrete subclass does not
        /// implement IEditableNewsArticle.
        /// </summary>
        internal IEditableNewsArticle CreateEditableVersion()
        {
            return (IEditableNewsArticle)this;
        }

        #endregion

        #region Private Methods

        private void wfwComments_Retrieved(object sender, EventArgs e)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed text throws here, before _wfwComments is replaced, so the previous
                // comments stay and no event is raised.
                doc.LoadXml(this._asyncComments.Text.Trim());

                _wfwComments = new List<COMMENT>();
                foreach (XmlElement item in doc.SelectNodes("//item"))
                {
                    try
                    {
                        // An item that COMMENT cannot be built from is logged and skipped; the
                        // remaining items are still added.
                        _wfwComments.Add(new COMMENT(item));
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.ToString());
                    }
                }
                if (this.wfwCommentsChanged != null)
                    this.wfwCommentsChanged(this, EventArgs.Empty);

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            finally
            {
                // Cleared whatever the outcome, so RefreshWfwComments can start another download.
                this._asyncComments = null;
            }
        }

        void _img_ObjectRetrieved(object sender, EventArgs e)
        {
            if (ImageChanged != null)
                ImageChanged(this, EventArgs.Empty);
        }
        #endregion

        #region To Be Used for licence limitations in later versions
        /// <summary>
        /// Builds a notice article with title, description and link but no guid, pubDate or
        /// enclosures, so IdOrTitle is its title and PublicationDate is DateTime.MinValue.
        /// </summary>
        public static INewsArticle LicenceLimitArticle(NewsFeed parent)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            values.Add("title", "Only 10 articles are displayed in the unlicensed version. Please click to purchase");
            values.Add("description", "Only 10 articles are displayed in the unlicensed version. Please click to purchase");
            values.Add("link", "http://www.calritia.example/purchase.html");
            
            
            List<INewsEnclosure> enclosure = new List<INewsEnclosure>();


            return new EditableNewsArticle(parent, values, enclosure);

        }
        #endregion

    }

}
