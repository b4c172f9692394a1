using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// One feed's entry in a menu. Its title is the feed's title and its drop-down holds the
    /// feed's articles, made by MenuItemCollection.
    /// </summary>
    public class RssMenu : ToolStripMenuItem, ISupportInitialize
    {
        private Uri _url;
        private string _email = "";
        private bool _autoLoad = false;
        private bool _categorise = false;
        private bool _showRemoveMe = false;
        private bool _showUnreadCountInTitle = false;
        private INewsFeed _newsfeed;
        private MenuItemCollection _articles;
        private WEB_STATUS _webStatus = WEB_STATUS.NotRetrieved;
        /// <summary>
        /// Feed events arrive on download threads; the items are changed on the thread that made
        /// the menu.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>
        /// Raised, with the menu as sender, when the feed's WebStatus changes.
        /// </summary>
        public event EventHandler WebStatus_Changed;

        /// <summary>
        /// Raised, with the menu as sender, when the user clicks the Remove entry.
        /// </summary>
        public event EventHandler RemoveMe_Click;

        public RssMenu()
        {
            Text = "No Title";
            NewsFeeds.IsReadChanged += new NewsFeeds.IsReadChangedHandler(NewsFeeds_IsReadChanged);
        }

        [Category("Calritia"), Description("Retrieve the feed when initialisation ends")]
        public bool AutoLoad
        {
            get { return _autoLoad; }
            set { _autoLoad = value; }
        }

        [Category("Calritia"), Description("Group the articles by their categories")]
        public bool Categorise
        {
            get { return _categorise; }
            set { _categorise = value; }
        }

        [Category("Calritia"), Description("The email of the contact within the company that registered the url")]
        public string CompanyRegistrationEmail
        {
            get { return _email; }
            set
            {
                _email = value;
                if (_newsfeed != null)
                    _newsfeed.ChangeRegistrationEmail(value);
            }
        }

        [Category("Calritia"), Description("Add a Remove entry that raises RemoveMe_Click")]
        public bool ShowRemoveMe
        {
            get { return _showRemoveMe; }
            set { _showRemoveMe = value; }
        }

        [Category("Calritia"), Description("Follow the title with the number of unread articles")]
        public bool ShowUnreadCountInTitle
        {
            get { return _showUnreadCountInTitle; }
            set { _showUnreadCountInTitle = value; }
        }

        /// <summary>
        /// The address of the feed. A new address means a new feed at the next Retrieve.
        /// </summary>
        [Category("Calritia"), Description("The URL of the RSS feed")]
        public Uri URL
        {
            get { return _url; }
            set
            {
                if (value != _url)
                {
                    _newsfeed = null;
                    _webStatus = WEB_STATUS.NotRetrieved;
                }
                _url = value;
            }
        }

        /// <summary>
        /// Starts downloading the feed, with the registration email.
        /// </summary>
        public void Retrieve()
        {
            if (_url == null)
                throw new InvalidOperationException("Cannot retrieve until the URL has been set");
            if (_newsfeed == null)
            {
                _newsfeed = NewsFeeds.NewsFeed(_url);
                _articles = new MenuItemCollection(_newsfeed);
                _newsfeed.StatusChanged += new EventHandler(newsfeed_StatusChanged);
                _newsfeed.ImageRetrieved += new EventHandler(newsfeed_ImageRetrieved);
                _articles.FeedChanged += new EventHandler(articles_FeedChanged);
                // A feed cached on disk is shown before the download ends.
                _webStatus = _newsfeed.WebStatus;
                MakeItems();
            }
            _newsfeed.Retrieve(_email);
        }

        /// <summary>
        /// The feed's status as the menu has last shown it.
        /// </summary>
        [Browsable(false)]
        public WEB_STATUS WebStatus
        {
            get { return _webStatus; }
        }

        [Browsable(false)]
        public REGISTRATION_STATUS RegistrationStatus
        {
            get { return _newsfeed == null ? REGISTRATION_STATUS.NotChecked : _newsfeed.RegistrationStatus; }
        }

        [Browsable(false)]
        public int NumberArticles
        {
            get { return _newsfeed == null ? 0 : _newsfeed.Articles.Count; }
        }

        [Browsable(false)]
        public int NumberUnreadArticles
        {
            get { return _newsfeed == null ? 0 : _newsfeed.NumberUnreadArticles; }
        }

        /// <summary>
        /// The titles of the articles that have not been read.
        /// </summary>
        [Browsable(false)]
        public List<string> UnreadTitles
        {
            get
            {
                List<string> titles = new List<string>();
                if (_newsfeed != null)
                    foreach (INewsArticle article in _newsfeed.Articles)
                        if (!article.IsRead)
                            titles.Add(article.Title);
                return titles;
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            if (_autoLoad && !DesignMode)
                Retrieve();
        }

        private void MakeItems()
        {
            DropDownItems.Clear();
            DropDownItems.AddRange(_articles.MakeArticleItems(_categorise));
            if (_showRemoveMe)
            {
                DropDownItems.Add(new ToolStripSeparator());
                DropDownItems.Add("Remove", null, new EventHandler(Remove_Click));
            }
            ShowTitle();
        }

        private void ShowTitle()
        {
            string title = _newsfeed.Title;
            if (title == "")
                title = "No Title";
            else if (_showUnreadCountInTitle && _newsfeed.NumberUnreadArticles > 0)
                title += " (" + _newsfeed.NumberUnreadArticles + ")";
            Text = title;
            if (_newsfeed.Image != null)
                Image = _newsfeed.Image;
        }

        /// <summary>
        /// Runs the call on the menu's own thread and waits for it.
        /// </summary>
        private void OnMenuThread(SendOrPostCallback call)
        {
            if (_context != null)
                _context.Send(call, null);
            else
                call(null);
        }

        private void newsfeed_StatusChanged(object sender, EventArgs e)
        {
            if (sender != _newsfeed)
                return;
            OnMenuThread(delegate
            {
                _webStatus = _newsfeed.WebStatus;
                if (_webStatus == WEB_STATUS.Retrieved)
                    MakeItems();
                if (WebStatus_Changed != null)
                    WebStatus_Changed(this, EventArgs.Empty);
            });
        }

        private void newsfeed_ImageRetrieved(object sender, EventArgs e)
        {
            if (sender == _newsfeed)
                OnMenuThread(delegate { ShowTitle(); });
        }

        private void articles_FeedChanged(object sender, EventArgs e)
        {
            if (sender == _articles)
                OnMenuThread(delegate { MakeItems(); });
        }

        private void NewsFeeds_IsReadChanged(string feedTitle, string title, bool isRead)
        {
            if (_newsfeed != null && feedTitle == _newsfeed.Title)
                OnMenuThread(delegate
                {
                    ShowTitle();
                    // Mark All Read raises only this event, so the article entries follow it here.
                    foreach (ToolStripItem item in DropDownItems)
                        if (item.Tag is INewsArticle)
                            item.Font = new Font(item.Font, ((INewsArticle)item.Tag).IsRead ? FontStyle.Regular : FontStyle.Bold);
                });
        }

        private void Remove_Click(object sender, EventArgs e)
        {
            if (RemoveMe_Click != null)
                RemoveMe_Click(this, EventArgs.Empty);
        }
    }
}
