using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
#pragma warning disable 1591

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Displays a list of Articles.  The ArticleList can be either an instance
    /// of a remote RSS feed from a webserver, or the actual file on the current
    /// local file system.  To use the ArticleList in the former manner, either
    /// set AutoLoad to true, or call Retrieve() after setting URL and CompanyRegistrationEmail.
    /// Retrieve() will throw an InvalidOperationException if the URL has not been set.
    /// To use the ArticleList in the latter manner,
    /// call LoadNewsFeedForEditing, which takes as its parameters the path to the local file
    /// system file, the registrationEmail address of the company on record with the remote host
    /// that the document was retrieved from, and a PasswordRequestHandler.  The simplest use of
    /// the PasswordRequestHandler is to supply the password string.  For more sophisticated needs,
    /// the end user may supply a pointer to their own function which will be called when a password
    /// decryption function is required.  Fields on this class are made available in a design-time Properties window,
    /// using appropriate designer attributes to simplify set-up of the environment.
    /// </summary>
    public sealed class RssArticleList : ListBox, ISupportInitialize
    {
        INewsFeed _newsfeed;
        IEditableNewsFeed _editableNewsFeed;
        string _email;
        Uri _url;
        bool _autoload = false;
        bool _showUnread = false;
        bool _showCommentCount = false;
        System.Windows.Forms.Timer _countTimer = new System.Windows.Forms.Timer();

        public RssArticleList() :
            base()
        {
            // The timer is a one-shot, 100 ms deferral. Each ListArticles call enables it, and the
            // first Tick disables it again. Comment counts are therefore filled in on the UI
            // thread after the titles are already visible.
            _countTimer.Interval = 100;
            _countTimer.Enabled = false;
            _countTimer.Tick += new EventHandler(_countTimer_Tick);
        }

        /// <summary>
        /// The URL property defines the remote host identifier
        /// </summary>
        [
        Description("The URL of the RSS feed."),
        Category("General")
        ]
        public Uri URL
        {
            get { return _url; }
            set { _url = value; }
        }

        /// <summary>
        /// The email property is the Company contact email address that resolves the 
        /// ownership of the URL.  It is used in the decryption process for the article.
        /// </summary>
        [
        Description("The email of the contact within the company that registered the url.  This is used as part of the identifying key."),
        Category("General")
        ]
        public string CompanyRegistrationEmail
        {
            get { return _email; }
            set { _email = value; }
        }

        /// <summary>
        /// If true, an asynchronous read from the remote host is started at start-up.
        /// Is ignored when the ArticleList is being used as a view of a local file system file.
        /// </summary>
        [
        Category("General"),
        Description("Automatically load the RSS resource on startup")
        ]
        public bool AutoLoad
        {
            get { return _autoload; }
            set { _autoload = value; }
        }

        /// <summary>
        /// Determines if articles being displayed should include the number of comments
        /// made, next to the name (expensive - remote reads must happen on all articles!)
        /// </summary>
        [
        Description("Show the number of comments made on the article"),
        Category("General")
        ]
        public bool ShowCommentCount
        {
            get { return _showCommentCount; }
            // Relisting on every change adds or drops the " (?)" suffix, so the displayed items
            // always match what SelectedArticle expects to strip.
            set { _showCommentCount = value; ListArticles(); }
        }

        /// <summary>
        /// A local file system security model containing the parsed, native representation
        /// of the NewsFeed.  If this value is non-null, then the control is a view of a local
        /// file.  Prior to use of this value, LoadNewsFeedForEditing() must be called successfully.
        /// </summary>
        [Browsable(false)]
        public IEditableNewsFeed EditableNewsFeed
        {
            get { return _editableNewsFeed; }

            set
            {
                _editableNewsFeed = value;
                if (_editableNewsFeed != null)
                {
                    // ListArticles gives the remote feed precedence, so clearing it here makes the
                    // editable feed the one that gets listed.
                    _newsfeed = null;
                    _editableNewsFeed.ArticleChanged += new ArticleChangedHandler(_editableNewsFeed_ArticleChanged);
                    _editableNewsFeed.StatusChanged += new EventHandler(_newsfeed_StatusChanged);
                    ListArticles();
                }
            }

        }

        /// <summary>
        /// A remote NewsFeed containing the parsed, native representation
        /// of the remote NewsFeed.  If this value is non-null, then the control is a view of a remote
        /// NewsFeed, specified by URL.
        /// </summary>
        [Browsable(false)]
        public INewsFeed ReadOnlyNewsFeed
        {
            get { return _newsfeed; }

            set
            {
                _newsfeed = value;
                if (_newsfeed != null)
                    _newsfeed.StatusChanged += new EventHandler(_newsfeed_StatusChanged);
                ListArticles();
            }
        }

        /// <summary>
        /// Start an asynchronous read of the remote NewsFeed specified by URL.
        /// Status changes are raised during the process, allowing the GUI developer
        /// to start-up and shut down animations that convey the progress of the 
        /// read to end users.
        /// </summary>
        public void Retrieve()
        {
            if (_url == null)
            {
                throw new System.InvalidOperationException("Cannot retrieve until the URL has been set");
            }
            // Each call creates a new feed object and subscribes to it. Handlers on any earlier
            // feed object stay attached, which is why the event handlers compare the sender
            // against the current fields.
            _newsfeed = NewsFeeds.NewsFeed(_url);
            _newsfeed.StatusChanged += new EventHandler(_newsfeed_StatusChanged);
            _newsfeed.Retrieve(CompanyRegistrationEmail);
        }

        /// <summary>
        /// A key/value pair indicating the validity of the NewsFeed, according to the
        /// Calritia Service Provider Manifest.
        /// </summary>
        [Browsable(false)]
        public REGISTRATION_STATUS RegistrationStatus
        {
            get { return _newsfeed == null ? REGISTRATION_STATUS.NotChecked : _newsfeed.RegistrationStatus; }
        }

        /// <summary>
        /// The expiration date of the NewsFeed
        /// </summary>
        [Browsable(false)]
        public DateTime Expires
        {
            get
            {
                if (_newsfeed != null)
                {
                    return _newsfeed.Expires;
                }
                else
                    return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns an instance of the current selected Article in the list
        /// </summary>
        [Browsable(false)]
        public INewsArticle SelectedArticle
        {
            get
            {
                // A selection resolves to a read-only article only while a remote feed is
                // attached. In editing mode this returns null, and SelectedEditableArticle is used
                // instead.
                if (this.SelectedIndex < 0 || _newsfeed == null)
                    return null;

                String selectedItem = SelectedItem.ToString();

                if (ShowCommentCount)
                {
                    // When counts are shown, items look like "Title (3)". LastIndexOf cuts only
                    // the final " (", so "A (b) (3)" still yields "A (b)". Article lookup is by
                    // title alone.
                    selectedItem = selectedItem.Substring(0, selectedItem.LastIndexOf(" ("));
                }

                // Articles are indexed by title, so two articles with the same title resolve to
                // the same entry.
                return _newsfeed[selectedItem];
            }
        }

        /// <summary>
        /// Returns an instance of the current selected Article in the list
        /// </summary>
        [Browsable(false)]
        public IEditableNewsArticle SelectedEditableArticle
        {
            get
            {
                if (this.SelectedIndex < 0 || _editableNewsFeed == null)
                    return null;

                string selectedItem = SelectedItem.ToString();

                if (ShowCommentCount)
                {
                    selectedItem = selectedItem.Substring(0, selectedItem.LastIndexOf(" ("));
                }

                return _editableNewsFeed.EditArticle(selectedItem);
            }
        }

        /// <summary>
        /// Performed when an XML template has been created - per ISupportInitialize.
        /// </summary>
        public void BeginInit()
        {

        }

        /// <summary>
        /// Performed to specify the initialization has finished.
        /// Starts a retrieve if AutoLoad is set and the control is not in design mode.
        /// </summary>
        public void EndInit()
        {
            // DesignMode stops the designer from opening a network read while the form is being
            // laid out.
            if (this.AutoLoad && !this.DesignMode)
            {
                Retrieve();
            }

        }

        /// <summary>
        /// Used when writing to a local file system file. Causes the local file to be retrieved/parsed into
        /// a Read/Write instance of the NewsFeed XML doucment, which may be edited and updated as desired by the
        /// caller.
        /// </summary>
        /// <param name="path">The path to the local file</param>
        /// <param name="registrationEmail">The email address of the remote service provider address of record</param>
        /// <param name="prh">A pointer to a PasswordRequestHandler that will return a string password, or access the encryption/decryption provider.</param>
        public void LoadNewsFeedForEditing(String path, String registrationEmail, PasswordRequestHandler prh)
        {
            // The path is turned into a Uri, so a string that is not an absolute path or URI
            // throws UriFormatException before any state changes.
            _editableNewsFeed = NewsFeeds.LoadForEditing(new Uri(path), registrationEmail, prh);
            _editableNewsFeed.ArticleChanged += new ArticleChangedHandler(_editableNewsFeed_ArticleChanged);
            _editableNewsFeed.StatusChanged += new EventHandler(_newsfeed_StatusChanged);
            _newsfeed = null;
            ListArticles();
        }

        private void _editableNewsFeed_ArticleChanged(INewsFeed sender, INewsArticle article)
        {
            // Events from feed objects this control no longer shows are ignored, because their
            // subscriptions are never removed.
            if (sender == _editableNewsFeed || sender == _newsfeed)
            {
                this.ListArticles();
                // The list is rebuilt from scratch, so the changed article is reselected by its
                // title, with the placeholder count that ListArticles puts after it.
                this.SelectedItem = ShowCommentCount ? article.Title + " (?)" : article.Title;
            }
        }

        private void _newsfeed_StatusChanged(object sender, EventArgs e)
        {
            // Both the remote and the editable feed report through this handler. The cast assumes
            // every sender implements INewsFeed.
            INewsFeed feed = (INewsFeed)sender;
            if (feed.WebStatus == WEB_STATUS.Retrieved)
            {
                ListArticles();
            }
        }

        /// <summary>
        /// List all Articles in the NewsFeed
        /// </summary>
        private void ListArticles()
        {
            // Status events may be raised from the retrieval thread. Items may only be touched on
            // the thread that owns the control, so the call is marshalled and re-entered there.
            if (this.InvokeRequired)
            {
                this.Invoke(new CheckHandler(this.ListArticles));
                return;
            }

            Items.Clear();

            // If both feeds are set, the remote feed wins. The setters and LoadNewsFeedForEditing
            // clear the remote field to select editing mode.
            IEnumerator<INewsArticle> articles = null;

            if (_newsfeed != null)
            {
                articles = _newsfeed.Articles.GetEnumerator();
            }
            else if (_editableNewsFeed != null)
            {
                articles = _editableNewsFeed.Articles.GetEnumerator();
            }
            if (articles != null)
            {
                while (articles.MoveNext())
                {
                    INewsArticle article = articles.Current;
                    string title = article.Title;

                    if (ShowCommentCount)
                    {
                        // "(?)" is a placeholder that the timer later replaces with the real
                        // count.
                        title += " (?)";
                        LoadComments(article);
                    }
                    this.Items.Add(title);
                }
            }

            // The timer is enabled even when nothing was listed. The Tick then simply finds no
            // items.
            _countTimer.Enabled = true;

        }

        private delegate void CheckHandler();

        /// <summary>
        /// Starts loading the comments of an article that has none loaded yet; each arrival runs
        /// the count pass again.
        /// </summary>
        private void LoadComments(INewsArticle article)
        {
            article.wfwCommentsChanged -= new EventHandler(article_wfwCommentsChanged);
            article.wfwCommentsChanged += new EventHandler(article_wfwCommentsChanged);
            if (article.wfwComments == null && article.wfwCommentRssURL != "")
                article.RefreshWfwComments();
        }

        private void article_wfwCommentsChanged(object sender, EventArgs e)
        {
            BeginInvoke(new CheckHandler(delegate { _countTimer.Enabled = true; }));
        }

        private void _countTimer_Tick(object sender, EventArgs e)
        {
            // Disabling first keeps each listing to a single count pass.
            _countTimer.Enabled = false;
            if (!ShowCommentCount)
                return;

            try
            {
                // The count is taken once at the start. A relist triggered during DoEvents can
                // shrink Items, and indexing past the end then throws, which the catch absorbs.
                int icount = Items.Count;
                for (int i = 0; i < icount; i++)
                {
                    INewsArticle article = null;
                    string title = Items[i].ToString();
                    if (_newsfeed != null)
                    {
                        // Titles are stripped the same way as in SelectedArticle. An item without
                        // " (" makes LastIndexOf return -1, which makes Substring throw; the catch
                        // ends the pass.
                        article = _newsfeed[title.Substring(0, title.LastIndexOf(" ("))];
                    }
                    else if (_editableNewsFeed != null)
                    {
                        article = _editableNewsFeed[title.Substring(0, title.LastIndexOf(" ("))];
                    }
                    // An article whose comments are not loaded, or could not be, keeps its
                    // placeholder, and the pass goes on to the next.
                    if (article == null || article.wfwComments == null)
                        continue;
                    Int32 comments = article.wfwComments.Count;
                    // This replaces the placeholder, for example "News (?)" becomes "News (3)"
                    // when wfwComments holds 3 entries.
                    title = title.Replace("(?)", "(" + comments.ToString() + ")");
                    // The item is replaced rather than edited, because ListBox does not redraw
                    // when an item's text changes in place. Passes run again as comments arrive,
                    // so only a changed item is replaced, and a selected one is selected again.
                    if (title != Items[i].ToString())
                    {
                        bool selected = SelectedIndex == i;
                        Items.RemoveAt(i);
                        Items.Insert(i, title);
                        if (selected)
                            SelectedIndex = i;
                    }
                    // DoEvents keeps the UI responsive between per-article reads. It can also
                    // re-enter ListArticles, which is why the loop runs inside the try.
                    Application.DoEvents();
                }
            }
            catch (Exception)
            {
                // enumeration was modified - doesn't really matter because there will
                // be another Tick to hit again really soon, as long as the collection continues to change
            }


        }
    }
}
