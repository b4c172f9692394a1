/*
 * Holds a news feed as an XmlDocument and exposes its channel fields and a title-keyed dictionary
 * of NewsArticle objects built over the item elements. The AsyncTextfile base supplies the
 * downloaded text to ObjectSource. That method renames RDF roots to rss, registers namespace
 * prefixes, turns Atom through an XSL resource into RSS, starts the channel image download and
 * calls ParseArticles, which rebuilds the dictionary. Until the status is Retrieved, Articles
 * returns shared one-item placeholder dictionaries, and it caps unregistered feeds at ten entries.
 * AddNewArticle, RemoveArticle and SortArticlesByDate edit the document directly, and the first
 * two then re-parse. Feed titles, read state, article stats and registration live in the shared
 * NewsFeeds.Instance, keyed by URL or title.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Collections;
using Calritia.RSS.Controls.Properties;

#endregion

namespace Calritia.RSS
{
    internal class NewsFeed : AsyncTextfile, INewsFeed
    {
        /// <summary>
        /// Starts as a skeleton with one empty channel title and is replaced by each download that
        /// is parsed.
        /// </summary>
        private XmlDocument _doc = null;
        /// <summary>
        /// Null until a download has been parsed; XPath with a prefix such as itunes: cannot run
        /// before then.
        /// </summary>
        internal XmlNamespaceManager _nsMgr = null;
        /// <summary>
        /// A non-empty URL on it means the image download has already been started.
        /// </summary>
        private AsyncImage _img = new AsyncImage();
        private bool _deleteable = false;
        /// <summary>
        /// Rebuilt by ParseArticles; an item whose title repeats an earlier one replaces it,
        /// because the title is the key.
        /// </summary>
        private readonly IDictionary<string, INewsArticle> _articles = new Dictionary<string, INewsArticle>();
        /// <summary>
        /// These three dictionaries are returned by every feed's Articles before retrieval, during
        /// it and for any other status.
        /// </summary>
        private static readonly Dictionary<string, INewsArticle> NOT_RETRIEVED_DICTIONARY = new Dictionary<string, INewsArticle>();
        private static readonly Dictionary<string, INewsArticle> RETRIEVING_DICTIONARY = new Dictionary<string, INewsArticle>();
        private static readonly Dictionary<string, INewsArticle> ERROR_DICTIONARY = new Dictionary<string, INewsArticle>();
        private static readonly XmlDocument FIXED_DOC = new XmlDocument();

        #region Fixed XML Documents
        /// <summary>
        /// Builds one placeholder item per state in a shared document, each keyed by its own title
        /// and owned by no feed.
        /// </summary>
        static NewsFeed()
        {
            FIXED_DOC.LoadXml("<rss/>");

            XmlElement notRetrievedElement = FIXED_DOC.CreateElement("item");
            notRetrievedElement.InnerXml = "<title>Not Yet Retrieved</title><description>This news feed has not yet been retrieved</description>";
            FIXED_DOC.DocumentElement.AppendChild(notRetrievedElement);
            NOT_RETRIEVED_DICTIONARY["Not Yet Retrieved"] = new NewsArticle(notRetrievedElement, null);

            XmlElement retrievingElement = FIXED_DOC.CreateElement("item");
            retrievingElement.InnerXml = "<title>Retrieving</title><description>This news feed is being retrieved</description>";
            FIXED_DOC.DocumentElement.AppendChild(retrievingElement);
            RETRIEVING_DICTIONARY["Retrieving"] = new NewsArticle(retrievingElement, null);

            XmlElement errorElement = FIXED_DOC.CreateElement("item");
            errorElement.InnerXml = "<title>Error Loading News Feed</title><description>This news feed was not able to be retrieved</description>";
            FIXED_DOC.DocumentElement.AppendChild(errorElement);
            ERROR_DICTIONARY["Error Loading News Feed"] = new NewsArticle(errorElement, null);
        }
        #endregion

        #region Constructors/Properties
        public NewsFeed(string url, string registrationEmail)
        {
            _doc = new XmlDocument();
            // The skeleton gives the Title setter an element for the name stored under this URL
            // before anything is downloaded.
            _doc.LoadXml("<rss><channel><title/></channel></rss>");
            Title = NewsFeeds.Instance.GetFeedTitle(url);
            NewsFeeds.Instance.RegisteredEmail = registrationEmail;
            NewsFeeds.Instance.CheckRegistration(url);
            URL = url;

            _img.ObjectRetrieved += new EventHandler(_img_ObjectRetrieved);
        }

        public string Title
        {
            get
            {
                try
                {
                    // First title element anywhere in the document, the channel's in the usual RSS
                    // layout. Apostrophes become backticks, so It's News reads It`s News; with no
                    // title element the catch returns an empty string.
                    return _doc.GetElementsByTagName("title")[0].InnerText.Replace("'", "`");
                }
                catch (Exception) { return ""; }
            }
            set
            {
                // The indexer gives null on an empty list, so a document without a title is left
                // unchanged.
                XmlElement tmpElement = (XmlElement)(_doc.GetElementsByTagName("title")[0]);
                if(tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string Description
        {
            get
            {
                try 
                { 
                    // While _nsMgr is null the prefixed XPath throws, and the outer catch returns
                    // an empty string without trying description.
                    XmlElement element = (XmlElement)_doc.DocumentElement.
                        SelectSingleNode("channel/itunes:summary", _nsMgr);
                    if(element != null) // could be null for non-iTunes feeds
                        return element.InnerText;
                    try
                    {
                        // Otherwise this is the first description element in the document, which
                        // is an item's when the channel has none.
                        return _doc.GetElementsByTagName("description")[0].InnerText;
                    } 
                    catch (Exception) { }
                }
                catch (Exception) { }

                return "";
            }
            set
            {
                XmlElement tmpElement = (XmlElement)(_doc.GetElementsByTagName("description")[0]);
        		if(tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string Author
        {
            get
            {
                // The channel's webMaster element serves as the author, and AddNewArticle copies
                // it into new items.
                try { return _doc.GetElementsByTagName("webMaster")[0].InnerText; }
                catch (Exception) { return ""; }
            }
            set
            {
                XmlElement tmpElement = (XmlElement)(_doc.GetElementsByTagName("webMaster")[0]);
        		if(tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string Copyright
        {
            get
            {
                try
                {
                    // A missing element throws on InnerText and gives an empty string here; the
                    // setters then write nothing.
                    return _doc.DocumentElement.SelectSingleNode(
                        "//channel/copyright", _nsMgr).InnerText;
                }
                catch (Exception) { return ""; }
            }
            set
            {
                XmlElement tmpElement = (XmlElement)_doc.DocumentElement.
                    SelectSingleNode("//channel/copyright", _nsMgr);
                if (tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string Language
        {
            get
            {
                try
                {
                    return _doc.DocumentElement.SelectSingleNode(
                        "//channel/language", _nsMgr).InnerText;
                }
                catch (Exception) { return ""; }
            }
            set
            {
                XmlElement tmpElement = (XmlElement)_doc.DocumentElement.
                    SelectSingleNode("//channel/language", _nsMgr);
                if (tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string ImagePath
        {
            get
            {
                // An image download already started decides the path; otherwise the channel image
                // URL is used, then the href of the iTunes image link.
                if (_img != null && _img.URL != "" && _img.URL != null)
                    return _img.URL;

                XmlElement tmpElement;
                tmpElement = (XmlElement)_doc.DocumentElement.SelectSingleNode("//channel/image/url", _nsMgr);
                if (tmpElement != null)
                    return tmpElement.InnerText;

                // iTunes feeds use a different path for the image URL
                tmpElement = (XmlElement)_doc.DocumentElement.SelectSingleNode("//channel/itunes:link[@rel='image']", _nsMgr);
                return tmpElement.GetAttribute("href");
            }
            set
            {
                XmlElement tmpElement = (XmlElement)_doc.DocumentElement.SelectSingleNode("//channel/image/url", _nsMgr);
                if (tmpElement != null)
                    tmpElement.InnerText = value;
            }
        }

        public string ImageFolder
        {
            get 
            {
                // Keeps everything up to and including the last slash: a/b/logo.png gives a/b/,
                // and a URL with no slash gives an empty string because LastIndexOf returns -1.
                if ((_img.URL != "") && (_img.URL != null))
                    return _img.URL.Substring(0, _img.URL.LastIndexOf("/") + 1);
                return "";
            }
        }
        
        public Image Image
        {
            get 
            {
                // Before the downloaded image arrives, a failed feed shows the error icon and any
                // other feed the default icon.
                if (_img.Image != null)
                    return _img.Image;
                if (Status == WebStatus.Error)
                    return Calritia.RSS.Controls.Properties.Resources.exclamation;
                return Calritia.RSS.Controls.Properties.Resources.NewsFeed;
            }
        }

        public bool AllowUserToDeleteFeed
        {
            get { return _deleteable; }
            set { _deleteable = value; }
        }

        public IDictionary<string, INewsArticle> Articles
        {
            get
            {
                switch (Status)
                {
                    case WebStatus.NotRetrieved:
                        return (NOT_RETRIEVED_DICTIONARY);
                    case WebStatus.Retrieving:
                        return RETRIEVING_DICTIONARY;
                    case WebStatus.Retrieved:
                        // An unregistered feed with ten or more articles gets a new dictionary of
                        // the first ten keys in enumeration order, so changes to it never reach
                        // _articles; with nine or fewer, the live dictionary is returned.
                        if (RegistrationStatus != REGISTRATION_STATUS.Registered && _articles.Count >= 10)
                        {
                            Dictionary<string, INewsArticle> tmpArticles = new Dictionary<string, INewsArticle>(10);
                            string[] keys = new string[_articles.Count];
                            _articles.Keys.CopyTo(keys, 0);
                            for (int i = 0; i < 10; i++)
                                tmpArticles.Add(keys[i], _articles[keys[i]]);
                            return tmpArticles;
                        }
                        else return (_articles);
                    default:
                        return ERROR_DICTIONARY;
                }
            }
        }

        #endregion

        #region Methods

        public INewsArticle AddNewArticle(string titleText, string categoryText)
        {
            // Builds a full RSS item in the feed's own document, with title, description, link,
            // author, category, pubDate and guid children in that order.
            XmlElement itemElement = _doc.CreateElement("item");
            XmlElement titleElement = _doc.CreateElement("title");
            XmlElement descElement = _doc.CreateElement("description");
            XmlElement linkElement = _doc.CreateElement("link");
            XmlElement authorElement = _doc.CreateElement("author");
            XmlElement dateElement = _doc.CreateElement("pubDate");
            XmlElement categoryElement = _doc.CreateElement("category");
            XmlElement guidElement = _doc.CreateElement("guid");

            // append the title to the article
            itemElement.AppendChild(titleElement);
            itemElement.AppendChild(descElement);
            itemElement.AppendChild(linkElement);
            itemElement.AppendChild(authorElement);
            itemElement.AppendChild(categoryElement);
            itemElement.AppendChild(dateElement);
            itemElement.AppendChild(guidElement);

            // set values
            titleElement.InnerText = titleText;
            descElement.InnerText = "New Article";
            categoryElement.InnerText = categoryText;
            // The z specifier writes the local offset in hours without padding, so a zone two
            // hours ahead ends in +2:00.
            dateElement.InnerText = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss z:00");
            authorElement.InnerText = Author;
            guidElement.InnerText = System.Guid.NewGuid().ToString();

            // append the article to the whole news feed document
            XmlNode nodeChannel = _doc.DocumentElement.SelectSingleNode("channel");
            // New articles go in ahead of the existing items, after the title and other channel
            // elements.
            XmlNode firstItem = nodeChannel.SelectSingleNode("item");
            if (firstItem != null)
                nodeChannel.InsertBefore(itemElement, firstItem);
            else
                nodeChannel.AppendChild(itemElement);

            // Refresh list of articles
            ParseArticles();

            // return the new article
            INewsArticle tmpArticle = new NewsArticle((XmlElement)itemElement, this);
            // Wraps the same element as the new dictionary entry, but it is a separate instance
            // without the feed's TitleChanged handler.
            return tmpArticle;
        }

        /// <summary>
        /// Removes only the first item whose title text equals titleText, with null matching an
        /// empty title. Items without a title are skipped, and no match leaves the document and
        /// dictionary untouched.
        /// </summary>
        public void RemoveArticle(string titleText)
        {
            XmlNode itemElement = null;
            foreach (XmlNode candidate in _doc.GetElementsByTagName("item"))
                if (candidate["title"] != null && candidate["title"].InnerText == (titleText ?? ""))
                {
                    itemElement = candidate;
                    // Leaving the loop before the removal keeps the live node list from changing
                    // while it is enumerated.
                    break;
                }
            if (itemElement != null)
            {
                itemElement.ParentNode.RemoveChild(itemElement);

                // Re-parsing drops the removed title from the dictionary and its stats from
                // NewsFeeds.Instance.
                ParseArticles();
            }
        }

        /// <summary>
        /// Counts through Articles, so it is 1 for a feed that is not yet retrieved or has failed,
        /// and 10 for an unregistered feed with ten or more articles.
        /// </summary>
        public int NumberArticles { get { return Articles.Count; } }

        public int NumberUnreadArticles 
        {
            get {
                 int retVal = 0;
                 // Read state is looked up by feed title and article title, and the title of a
                 // placeholder counts as well.
                 foreach (string title in Articles.Keys)
                     if (!NewsFeeds.Instance.IsRead(Title, title))
                        retVal++;
                 return retVal;
            }
        }

        /// <summary>
        /// Matches Category exactly and uses each article's own IsRead.
        /// </summary>
        public int NumberUnreadArticlesInCategory(string category) 
        {
            int retVal = 0;
            foreach (INewsArticle article in Articles.Values)
                if ((article.Category == category) && !article.IsRead)
                    retVal++;
            return retVal;
        }

        #endregion

        #region Events and Exceptions

        /// <summary>
        /// Backed by private delegates that ObjectSource, _img_ObjectRetrieved and
        /// article_TitleChanged raise directly.
        /// </summary>
        private EventHandler _imageRetrieved = null;
        public event EventHandler ImageRetrieved
        {
            add
            {
                _imageRetrieved += value;
            }
            remove
            {
                _imageRetrieved -= value;
            }
        }

        private ArticleChangedHandler _articleChanged = null;
        public event ArticleChangedHandler ArticleChanged
        {
            add
            {
                _articleChanged += value;
            }
            remove
            {
                _articleChanged -= value;
            }
        }
        #endregion

        #region Saving and Retrieval
        
        public void Save(string filename)
        {
            // Writes the document as it stands, with local additions, removals and sorting.
            _doc.Save(filename);
        }

        #endregion

        #region Registration

        public REGISTRATION_STATUS RegistrationStatus
        {
            // Articles uses this to cap unregistered feeds.
            get { return (NewsFeeds.Instance.RegistrationStatus(URL)); }
        }

        public DateTime Expires
        {
            get { return (NewsFeeds.Instance.RegistrationExpiry(URL)); }
        }

        #endregion



        /// <summary>
        /// Reorders the item elements newest first; the dictionary itself is not rebuilt.
        /// </summary>
        public void SortArticlesByDate()
        {
            // first create a sorted dataview
            DataTable tmpTable = new DataTable();
            tmpTable.Columns.Add("DT", typeof(DateTime));
            // The title leads each row back to its article, because the dictionary is keyed by it.
            tmpTable.Columns.Add("Name", typeof(string));

            // Every article is written back, also those an unregistered feed does not show.
            foreach(INewsArticle article in _articles.Values)
                tmpTable.Rows.Add(new object[] {article.PublicationDate, article.Title});

            tmpTable.DefaultView.Sort = "DT DESC";

            XmlElement nodeChannel = 
                (XmlElement)_doc.SelectSingleNode("//channel");
            // Every item child of the first channel is detached, and each article's element is
            // then appended in the view's order.
            foreach (XmlNode childrenNode in nodeChannel.SelectNodes("item"))
                nodeChannel.RemoveChild(childrenNode);

            foreach (DataRowView rowView in tmpTable.DefaultView)
            {
                INewsArticle article = _articles[rowView.Row["Name"].ToString()];
                // The cast holds because ParseArticles fills the dictionary only with NewsArticle
                // objects.
                nodeChannel.AppendChild(((NewsArticle)article)._element);
                Debugger.WriteLine(rowView.Row["DT"].ToString() + ": " + rowView.Row["Name"].ToString());
            }
        }

        #region Overriden Methods
        protected override void ObjectSource(Stream data)
        {
            // The base call comes first because Status and Text are read right after it.
            base.ObjectSource(data);

            // A failed download still raises ImageRetrieved, so listeners can redraw with the
            // error icon that Image now returns.
            if (Status == WebStatus.Error)
            {
                if (_imageRetrieved != null)
                    _imageRetrieved(this, EventArgs.Empty);
            }
            else
            {
                _doc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTDs or entities that the feed
                // names.
                _doc.XmlResolver = null;

                // creates a new namespace for the wfw namespace and for creation dates
                _nsMgr = new XmlNamespaceManager(_doc.NameTable);
                // Fixed prefixes let XPath such as itunes:summary run even when the feed's root
                // does not declare them.
                _nsMgr.AddNamespace("wfw", "http://wellformedweb.org/CommentAPI/");
                _nsMgr.AddNamespace("dc", "http://purl.org/dc/elements/1.1/");
                _nsMgr.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
                _nsMgr.AddNamespace("itunes", "http://www.itunes.com/dtds/podcast-1.0.dtd");

                // Empty text sets the Error status; malformed text makes LoadXml throw out of this
                // method.
                string strData = Text;
                if (strData != "" && strData != null)
                {
                    // Replace "rdf:RDF" with "rss" to make it easier to deal with XSL
                    strData = strData.Replace("rdf:RDF xmlns=\"http://purl.org/rss/1.0/\"", "rss");
                    // The first replacement also drops the RSS 1.0 default namespace, so channel
                    // and item stay unqualified and unprefixed XPath finds them; the second
                    // replacement handles closing tags and roots without that declaration.
                    strData = strData.Replace("rdf:RDF", "rss");

                    // Load data
                    _doc.LoadXml(strData);
                    
                    // add all the namespaces in the document
                    foreach (XmlAttribute attr in _doc.DocumentElement.Attributes)
                        if (attr.Name.StartsWith("xmlns:"))
                        {
                            // Only the root's declarations are read: xmlns:media gives the prefix
                            // media, while wfw, dc and rdf keep their fixed namespaces.
                            string prefix = attr.Name.Substring(6);
                            if (prefix != "wfw" && prefix != "dc" && prefix != "rdf")
                            {
                                _nsMgr.AddNamespace(prefix, attr.Value);
                            }
                        }

                    // Some feeds are ATOM feeds - we need to convert them to our preferred format
                    if (_doc.DocumentElement.Name == "feed")
                    {
                        // An Atom root goes through the ATOM resource for version 0.3 and through
                        // ATOM1 otherwise, and the RSS output replaces the document.
                        XslCompiledTransform xslt = new XslCompiledTransform();
                        XmlDocument doc1 = new XmlDocument();
                        if (_doc.DocumentElement.GetAttribute("version") == "0.3")
                            doc1.LoadXml(Calritia.RSS.Controls.Properties.Resources.ATOM);
                        else
                            doc1.LoadXml(Calritia.RSS.Controls.Properties.Resources.ATOM1);
                        xslt.Load(doc1);

                        // do the transform
                        MemoryStream mem = new MemoryStream();
                        XmlTextWriter xtw = new XmlTextWriter(mem, Encoding.UTF8);
                        xtw.Formatting = Formatting.Indented;
                        xslt.Transform(_doc, null, xtw);
                        // Rewinding lets the reader return the whole transform output.
                        mem.Position = 0;
                        StreamReader reader = new StreamReader(mem);
                        string strXml = reader.ReadToEnd();
                        reader.Close();
                        _doc.LoadXml(strXml);
                    }

                    // do the image retrieval
                    if (_img.Image == null && (_img.URL == null || _img.URL == ""))
                        try { _img.Retrieve(ImagePath); } catch (Exception) { }

                    // setup the data is from the news feed
                    NewsFeeds.Instance.SetFeedTitle(URL, Title);

                    ParseArticles();
                }
                else
                    _status = WebStatus.Error;
            }
        }
        #endregion

        #region Private Methods and Event Handlers
        private void ParseArticles()
        {
            // The lock keeps two rebuilds from clearing and filling the dictionary at the same
            // time.
            lock (this)
            {
                _articles.Clear();

                // After the rebuild, stats stored in NewsFeeds.Instance under this feed's title
                // are removed for titles that are no longer present, and failures there are
                // ignored.
                if (_doc != null)
                {
                    // Each item element in document order becomes a new NewsArticle; one that
                    // fails to build is logged and left out.
                    foreach (XmlElement itemElement in _doc.GetElementsByTagName("item"))
                    {
                        try
                        {
                            INewsArticle article = new NewsArticle(
                                itemElement, this);
                            article.TitleChanged += 
                                new EventHandler(article_TitleChanged);

                            _articles[article.Title] = article;
                        }
                        catch (Exception ex)
                        {
                            Debugger.WriteLine(ex.ToString());
                        }
                    }

                    // Now, delete those article stats we no longer have
                    foreach (string title in NewsFeeds.Instance.Articles(Title))
                        if (!_articles.ContainsKey(title))
                            try { NewsFeeds.Instance.RemoveArticle(Title, title); }
                            catch (Exception) { }
                }
            }
        }

        private void article_TitleChanged(object sender, EventArgs e)
        {
            // A changed title leaves the old key stale, so the dictionary is rebuilt before
            // ArticleChanged reports the article.
            ParseArticles();
            if (_articleChanged != null)
                _articleChanged(this, (INewsArticle)sender);
        }

        private void _img_ObjectRetrieved(object sender, EventArgs e)
        {
            // Raises ImageRetrieved with the feed, not the image loader, as sender.
            if (_imageRetrieved != null)
                _imageRetrieved(this, e);
        }
        #endregion

        #region Static Methods
        public static INewsFeed FromFile(string filename)
        {
            try
            {
                NewsFeed tmpFeed = new NewsFeed("file://" + filename, "");
                // If loading fails, the stream is closed and the method returns null.
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                    tmpFeed.ObjectSource(fs);

                return tmpFeed;
            }
            catch (Exception) { return null; }
        }

        #endregion
    }
}
