/*
 * Extends a downloaded feed with editing and with writing it back out as RSS 2.0. AddNewArticle,
 * RemoveArticle and renames made through EditArticle raise ArticleChanged. ProduceFeed rebuilds
 * the whole document from the current header properties and articles. SaveCopyAs writes that text
 * to a local file or uploads it over FTP, asking RequestPassword for the password when a handler
 * is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Calritia.RSS
{
    /// <summary>
    /// Adds editability of the news feed (and so is no longer read-only).
    /// </summary>
    internal class EditableNewsFeed : NewsFeed, IEditableNewsFeed
    {
        /// <summary>
        /// Save writes to this address. A feed built with the parameterless constructor, where it
        /// is null, can only be written with SaveCopyAs.
        /// </summary>
        private readonly Uri _source;

        /// <summary>
        /// Initializes an empty instance with no source code or articles.
        /// </summary>
        internal EditableNewsFeed()
        {
            _source = null;
        }

        /// <summary>
        /// Initializes an instance with a path to the source code for the feed.
        /// </summary>
        /// <param name="source">The URL, FTP URL, or file path to the feed file.</param>
        /// <param name="registrationEmail">The email address to register the feed for (if RSS Cloud)</param>
        internal EditableNewsFeed(Uri source, string registrationEmail, PasswordRequestHandler prh)
            : base(source, prh)
        {
            // The base constructor has already parsed any cached copy. Retrieve then records the
            // registration email, runs the registration check and starts the download.
            _source = source;
            ((INewsFeed)this).Retrieve(registrationEmail);
        }

     
        public IEditableNewsArticle AddNewArticle(string title)
        {
            // The article is created with this feed as parent and added to the live list, not to
            // the copy that Articles returns.
            EditableNewsArticle article = new EditableNewsArticle(this);
            article.Title = title;
            _articles.Add(article);

            TriggerArticleChanged(article);
            return article;
        }

        public void RemoveArticle(string titleText)
        {
            // The indexer matches either title or ID, so only the first article whose title or ID
            // equals the text is removed; later matches stay.
            INewsArticle article = this[titleText];
            if (article != null)
            {
                _articles.Remove(article);
                TriggerArticleChanged(article);
            }
        }

        public IEditableNewsArticle EditArticle(string title)
        {
            if (this[title] == null) return null;

            // Edits happen on the object CreateEditableVersion returns. Its TitleChanged is
            // relayed as ArticleChanged, so listeners learn of renames.
            IEditableNewsArticle article = ((NewsArticle)this[title]).CreateEditableVersion();
            if (article != null)
                article.TitleChanged += new EventHandler(answer_TitleChanged);

            return article;
        }

        private void answer_TitleChanged(object sender, EventArgs e)
        {
            TriggerArticleChanged((INewsArticle)sender);
        }

        public void Save()
        {
            // The source's string form is the destination, so a file or ftp source is saved back
            // in place.
            SaveCopyAs(_source.ToString());
        }

        public void SaveCopyAs(string dest)
        {
            UriBuilder uri = new UriBuilder(dest);
            // Only the ftp and file schemes are written; any other scheme, http included, throws.
            switch (uri.Scheme)
            {
                case "ftp":
                    string pass = "";
                    if (RequestPassword != null)
                    {
                        // The password is requested for the full destination, user name included,
                        // and stays empty when no handler is set.
                        pass = RequestPassword(new Uri(dest));
                    }

                    // WebClient uploads from a file, so the feed text goes to a temporary file
                    // first.
                    string tempFile = Path.GetTempFileName();
                    File.WriteAllText(tempFile, ProduceFeed());
                    WebClient wx = new WebClient();
                    if (uri.UserName != "")
                    {
                        wx.Credentials = new System.Net.NetworkCredential(uri.UserName, pass);
                    }
                    // The user name moves into the credentials and is cleared from the address, so
                    // it is not part of the URL passed to UploadFile.
                    uri.UserName = "";

                    wx.UploadFile(uri.ToString(), tempFile);
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception)
                    {

                    }

                    break;
                case "file":
                    File.WriteAllText(uri.Uri.LocalPath, ProduceFeed());
                    break;
                default:
                    throw new Exception("Can only save to file or ftp url's");
            }
        }

        /// <summary>
        /// Returns the source of the feed.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
        }

        /// <summary>
        /// Starts from a text skeleton: the XML declaration, an optional stylesheet instruction and
        /// the rss root declaring the wfw namespace. Loading it as a document means every element
        /// added below has its text escaped through InnerText.
        /// </summary>
        private string ProduceFeed()
        {
            StringBuilder content = new StringBuilder();
            content.Append("<?xml version=\"1.0\"?>\n");
            if (Stylesheet != null)
            {
                content.Append("<?xml-stylesheet title=\"XSL_formatting\" type=\"text/xsl\" href=\"" + Stylesheet + "\"?>\n");
            }
            content.Append("<rss version=\"2.0\" xmlns:wfw=\"http://wellformedweb.org/CommentAPI/\">\n");
            content.Append("  <channel>\n");
            content.Append("  </channel>\n");
            content.Append("</rss>\n");

            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(content.ToString());

            XmlElement channel = (XmlElement)xdoc.DocumentElement.SelectSingleNode("channel");

            addElement(channel, "title", Title);
            addElement(channel, "description", Description);
            addElement(channel, "webMaster", Author);
            addElement(channel, "copyright", Copyright);
            addElement(channel, "language", Language);
            // The image element is always written; its url is empty when the feed has no image.
            XmlElement imageElement = addElement(channel, "image", "");
            addElement(imageElement, "url", ImagePath == null ? "" : ImagePath.ToString());

                                                                        
            for (int i = 0; i < Articles.Count; i++)
            {
                INewsArticle article = Articles[i];
                XmlElement item = addElement(channel, "item", "");
                addElement(item, "title", article.Title);
                addElement(item, "description", article.Description);
                addElement(item, "link", article.Link);
                addElement(item, "author", article.Author);
                addElement(item, "guid", article.ID);
                // The pubDate is written in RFC 822 form, in universal time.
                addElement(item, "pubDate", article.PublicationDate.ToUniversalTime().ToString("r"));
                foreach (CATEGORY cat in article.Categories)
                {
                    XmlElement catElement = addElement(item, "category", cat.Name);
                    if (cat.Domain != "" && cat.Domain != "default")
                    {
                        catElement.SetAttribute("domain", cat.Domain);
                    }
                }
                if (article.wfwCommentsURL != "")
                {
                    // The prefix and namespace match the root's xmlns:wfw declaration, so these
                    // serialize as wfw:comment and wfw:commentRss without a new declaration.
                    addElement(item, "wfw", "http://wellformedweb.org/CommentAPI/", "comment", article.wfwCommentsURL);
                    addElement(item, "wfw", "http://wellformedweb.org/CommentAPI/", "commentRss", article.wfwCommentRssURL);
                }
                if (article.CommentsURL != "")
                {
                    addElement(item, "comments", article.CommentsURL);
                }
                foreach (INewsEnclosure enclosure in article.Enclosures)
                {
                    XmlElement enclosureElement = addElement(item, "enclosure", "");
                    enclosureElement.SetAttribute("url", enclosure.URL.ToString());
                    enclosureElement.SetAttribute("type", enclosure.MediaType);
                    enclosureElement.SetAttribute("length", enclosure.Size.ToString());
                }
                // An unregistered feed that has finished downloading stops after the item at index
                // 10 is written. That saves at most eleven items: for example, 25 articles give
                // items 0 to 10.
                if (RegistrationStatus != REGISTRATION_STATUS.Registered && WebStatus == WEB_STATUS.Retrieved)
                {
                    if (i >= 10) break;
                }
            }

            StringBuilder block = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.ConformanceLevel = ConformanceLevel.Document;
            settings.IndentChars = "\t";
            // The whole document, declaration and stylesheet instruction included, is written
            // tab-indented into the StringBuilder and returned as a string.
            XmlWriter writer = XmlWriter.Create(block, settings);
            xdoc.WriteContentTo(writer);
            writer.Flush();
            writer.Close();
            return block.ToString();
        }

        private XmlElement addElement(XmlElement channel, string nm, string txt) {
            return addElement(channel, "", "", nm, txt);
        }

        /// <summary>
        /// With an empty prefix and namespace the element has no namespace. The returned node is
        /// the appended child, so callers can nest further elements under it.
        /// </summary>
        private XmlElement addElement(XmlElement channel, string prefix, string xmlns, string nm, string txt)
        {
            XmlElement item = channel.OwnerDocument.CreateElement(prefix, nm, xmlns);
            item.InnerText = txt;
            return (XmlElement)channel.AppendChild(item);
        }
    }
}
