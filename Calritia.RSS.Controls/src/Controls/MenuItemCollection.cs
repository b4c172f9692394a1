/*
 * Builds the menu entries for one news feed. MakeArticleItems rebuilds a flat array that starts
 * with a mark-all-read command, optionally groups articles under domain and category submenus
 * through FindOrCreateCategory, and stops after ten articles when the feed is unregistered. Each
 * article entry built by MakeArticleItem keeps its article in Tag, and the click and drop-down
 * handlers read it back to mark the article read or open links. The list from the latest build
 * stays in _lastMadeArticles, where the article event handlers look up entries to restyle them or
 * change their images, marshalling to the owning control's thread when needed. Feed changes are
 * forwarded as FeedChanged, and closing an article submenu after more than two seconds raises
 * ReadCountChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Calritia.RSS;


namespace Calritia.RSS.Controls
{
    class MenuItemCollection
    {
        /// <summary>
        /// Backing delegates for the two events below; the explicit accessors lock on this instance
        /// while combining or removing handlers.
        /// </summary>
        private EventHandler FeedChangedEvent;
        private EventHandler ReadCountChangedEvent;
        private readonly INewsFeed _newsfeed;
        /// <summary>
        /// Entries from the most recent MakeArticleItems call, null before the first call; the
        /// comment, read-state and image handlers search it, so they only see the latest build.
        /// </summary>
        private List<ToolStripItem> _lastMadeArticles;
        /// <summary>
        /// One timestamp shared by every article entry, so a close is measured against the most
        /// recent open of any entry.
        /// </summary>
        private DateTime _articlePreviewedAt;

        public event EventHandler FeedChanged
        {
            add { lock (this) FeedChangedEvent += value; }
            remove { lock (this) FeedChangedEvent -= value; }
        }
        public event EventHandler ReadCountChanged
        {
            add { lock (this) ReadCountChangedEvent += value; }
            remove { lock (this) ReadCountChangedEvent -= value; }
        }

        public MenuItemCollection(INewsFeed feed)
        {
            _newsfeed = feed;
            _newsfeed.ArticleChanged += new ArticleChangedHandler(_newsfeed_ArticleChanged);
        }

        /// <summary>
        /// Forwards any article change as FeedChanged with this collection as sender; the changed
        /// article itself is not passed on.
        /// </summary>
        void _newsfeed_ArticleChanged(INewsFeed sender, INewsArticle article)
        {
            if (FeedChangedEvent != null)
            {
                FeedChangedEvent(this, new EventArgs());
            }
        }
        /// <summary>
        /// A new list is made on each call, in this order: mark-all-read, an optional purchase
        /// entry, a separator, then the articles. With categorise set, an article gets one entry
        /// per category, so an article in two categories appears twice.
        /// </summary>
        internal ToolStripItem[] MakeArticleItems(bool categorise)
        {
            _lastMadeArticles = new List<ToolStripItem>();
            _lastMadeArticles.Add(new ToolStripMenuItem("&Mark All Read", Controls.Properties.Resources.tick, new EventHandler(MarkAllRead_Click)));
            int count = 0;
            // The purchase entry is added only when the feed is not registered and RESTRICTION_APP
            // differs from the one literal tested here.
            if ((_newsfeed.RegistrationStatus == REGISTRATION_STATUS.Registered || NewsFeeds.RESTRICTION_APP == "FeedTray"))
            { }
            else
            {
                _lastMadeArticles.Add(new ToolStripMenuItem("&Purchase Calritia " + NewsFeeds.RESTRICTION_APP, null, new EventHandler(Purchase_Click)));
            }
            _lastMadeArticles.Add(new ToolStripSeparator());
            // The lock on Articles is held for the whole loop, including the DoEvents calls, so
            // other code locking the same collection waits until the menu is built.
            lock (_newsfeed.Articles)
            {
                foreach (INewsArticle article in _newsfeed.Articles)
                {
                    // Lets pending window messages be handled between articles while the list is
                    // still being built.
                    Application.DoEvents();
                    if (categorise && article.Categories.Count > 0)
                    {
                        foreach (CATEGORY c in article.Categories)
                        {
                            ToolStripMenuItem item = MakeArticleItem(article);
                            // Null comes back for a category with an empty name, and the entry
                            // then goes at top level.
                            ToolStripMenuItem parent = FindOrCreateCategory(_lastMadeArticles, c.Domain, c.Name);
                            if (parent != null)
                            { //found parent - add child
                                parent.DropDownItems.Add(item);
                            }
                            else
                            { //the item or its parent was not added
                                _lastMadeArticles.Add(item);
                            }
                        }
                    }
                    else
                    {
                        ToolStripMenuItem item = MakeArticleItem(article);
                        _lastMadeArticles.Add(item);
                    }
                    // The count is of articles, not entries: an article in three categories counts
                    // once. After the tenth article, on an unregistered feed whose WebStatus is
                    // Retrieved and whose URL is not the one address tested, a purchase notice is
                    // appended and the loop ends; 25 articles give 10 plus the notice.
                    count++;
                    //if not reg, only show 10 articles
                    if (count >= 10 && _newsfeed.RegistrationStatus != REGISTRATION_STATUS.Registered && _newsfeed.WebStatus == WEB_STATUS.Retrieved && _newsfeed.URL.ToString() != "http://www.newsvendor.example/news.xml")
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem("Only 10 articles are displayed in the unlicensed version. Please click to purchase");
                        item.Click += new EventHandler(Purchase_Click);
                        item.Image = Controls.Properties.Resources.smallLogo;
                        _lastMadeArticles.Add(item);
                        break;

                    }
                }

            }
            // The array is a copy, and _lastMadeArticles keeps the same item objects for the later
            // handlers.
            ToolStripItem[] results = new ToolStripItem[_lastMadeArticles.Count];
            _lastMadeArticles.CopyTo(results);
            return results;
        }
        /// <summary>
        /// The article entry's submenu holds, in order: optional comment entries, an HTML detail
        /// item, then enclosure entries. The Tag set here is what Item_Click, Enclosure_Click and
        /// the read and image handlers use to get back to the article.
        /// </summary>
        private ToolStripMenuItem MakeArticleItem(INewsArticle article)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(article.Title);
            item.DropDownOpened += new EventHandler(item_DropDownOpened);
            item.DropDownClosed += new EventHandler(item_DropDownClosed);
            item.Tag = article;
            // Each build subscribes again, so the subscriptions of an earlier build are taken off
            // first and every change runs each handler once.
            article.IsReadChanged -= new EventHandler(article_IsReadChanged);
            article.IsReadChanged += new EventHandler(article_IsReadChanged);
            article.ImageChanged -= new EventHandler(article_ImageChanged);
            article.ImageChanged += new EventHandler(article_ImageChanged);
            // Unread articles are bold; article_IsReadChanged switches the style later.
            if (article.IsRead)
            {
                item.Font = new System.Drawing.Font(item.Font, System.Drawing.FontStyle.Regular);
            }
            else
            {
                item.Font = new System.Drawing.Font(item.Font, System.Drawing.FontStyle.Bold);
            }
            // Both an empty string and the literal placeholder text count as having no comment
            // feed.
            if (article.wfwCommentsURL != "" && article.wfwCommentsURL != "No wfw:comment")
            {
                // When present, this entry is first in the submenu, which is the position
                // UpdateCommentsForArticle reads at index 0.
                ToolStripMenuItem cItem = (ToolStripMenuItem)item.DropDownItems.Add("Read / Make Comments");
                cItem.Tag = article;
                cItem.Click += new EventHandler(commentMenu_Click);
            }
            if (article.CommentsURL != "" && article.CommentsURL != "No comments")
            {
                ToolStripMenuItem cpItem = (ToolStripMenuItem)item.DropDownItems.Add("Comments Page");
                cpItem.Tag = article;
                cpItem.Click += new EventHandler(commentPageMenu_Click);
            }
            // The description is wrapped at 200 characters before display.
            string descr = SplitContentLength(article.Description, 200);
            // The detail item carries no Tag; Item_Click gets the article through its OwnerItem,
            // the article entry.
            ToolStripItem detail = new HtmlToolStripItem(descr, article.Image, new EventHandler(Item_Click));
            item.DropDownItems.Add(detail);
            detail.Font = new System.Drawing.Font(detail.Font, System.Drawing.FontStyle.Regular);

            // An enclosure whose URL matches ImageURL becomes the entry's icon; any other is
            // listed by file name, which Enclosure_Click later matches against the URLs.
            foreach (INewsEnclosure ne in article.Enclosures)
            {

                if (article.ImageURL != ne.URL)
                {
                    item.DropDownItems.Add(System.IO.Path.GetFileName(ne.URL.ToString()), null, new EventHandler(Enclosure_Click));
                }
                else
                {
                    item.Image = article.Image;
                }
            }
            return item;
        }

        /// <summary>
        /// If comments are not loaded yet, a refresh is requested and the wfwCommentsChanged
        /// handler updates the menu when it completes; otherwise the menu is updated at once.
        /// </summary>
        private void AddCommentsToArticle(INewsArticle article, ToolStripMenuItem item)
        {
            article.wfwCommentsChanged += new EventHandler(article_wfwCommentsChanged);
            if (article.wfwComments == null)
            {//refresh comments
                article.RefreshWfwComments();
            }
            else
            {
                UpdateCommentsForArticle(article, item);
            }
        }

        /// <summary>
        /// Searches the latest build for an entry whose text equals the article title; the first
        /// match in list order is used, and nothing happens when none is found.
        /// </summary>
        void article_wfwCommentsChanged(object sender, EventArgs e)
        {
            INewsArticle article = (INewsArticle)sender;
            ToolStripItem item = null;
            foreach (ToolStripItem i in _lastMadeArticles)
            {
                if (i is ToolStripDropDownItem)
                {
                    item = FindItemForArticle(article.Title,(ToolStripDropDownItem)i);
                    if (item != null)
                        break;
                }
            }
            if (item != null)
            {
                UpdateCommentsForArticle(article, item);
            }
        }



        // gets you the item, or one of its descendants, that has the given title
        private ToolStripItem FindItemForArticle(string title, ToolStripDropDownItem item)
        {
            // recursively find child
            if (item.Text == title)
            {
                return item;
            }
            // The search is depth-first and matches on Text only, so any drop-down entry with that
            // text, including a category submenu, is returned.
            foreach (ToolStripItem i in item.DropDownItems)
            {
                if (i is ToolStripDropDownItem)
                {
                    ToolStripItem result = FindItemForArticle(title, (ToolStripDropDownItem)i);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Find the original menu entry and update it (invoke required!)
        /// </summary>
        private void UpdateCommentsForArticle(INewsArticle article,ToolStripItem item)
        {
            // When called off the UI thread, the method re-runs itself on the owner's thread
            // through the synchronous Invoke. The item must belong to a strip, because Owner is
            // dereferenced.
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new UpdateHandler(UpdateCommentsForArticle), new object[] { article, item });
            }
            else
            {
                if (item is ToolStripDropDownItem)
                {
                    // Index 0 is taken to be the comments entry that MakeArticleItem adds first.
                    ToolStripMenuItem it = (ToolStripMenuItem)((ToolStripDropDownItem)item).DropDownItems[0];
                    // Old comment entries are cleared so that repeated updates do not pile up.
                    it.DropDownItems.Clear();
                    if (article.wfwComments == null || article.wfwComments.Count == 0)
                    {//haven't read the comments - so can't be sure
                        it.Text = "Read / Make Comments";
                    }
                    else
                    {
                        // With comments loaded, the entry is renamed and filled with a
                        // comments-page entry followed by one entry per comment description.
                        it.Text = "Comments";
                        it.DropDownItems.Add("Read / Make Comments",null, new EventHandler(commentPageMenu_Click));
                        it.Tag = article;
                        foreach (COMMENT comm in article.wfwComments)
                        {
                                it.DropDownItems.Add(comm.Description);   
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Signature matches UpdateCommentsForArticle so it can be passed to Invoke.
        /// </summary>
        private delegate void UpdateHandler(INewsArticle article, ToolStripItem item);


        /// <summary>
        /// Shows the comments dialog modally and disposes it once it closes.
        /// </summary>
        void commentMenu_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            INewsArticle article = (INewsArticle)item.Tag;
            CommentsForm dlg = new CommentsForm(article);
            dlg.ShowDialog();
            dlg.Dispose();
        }
        /// <summary>
        /// Any exception from the casts or from opening the link is caught and dropped, so a failed
        /// click does nothing.
        /// </summary>
        void commentPageMenu_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                INewsArticle article = (INewsArticle)item.Tag;
                OpenWebLink(article.CommentsURL);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only absolute http or https URLs are handed to Process.Start; a relative path, a file
        /// URI or an unparsable string is ignored.
        /// </summary>
        private static void OpenWebLink(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
        }


        /// <summary>
        /// Recursive wrapping: text no longer than len comes back as is. Otherwise it breaks at the
        /// first newline if that lies within len, else at the last space at or before index len,
        /// else hard at len. With len 10, "aaaa bbbb cccc" finds the space at 9 and gives "aaaa
        /// bbbb\ncccc".
        /// </summary>
        private string SplitContentLength(string txt, int len)
        {
            if (txt.Length <= len)
            {
                return txt;
            }
            else
            {
                //break 
                int indexOfNewLine = txt.IndexOf('\n');
                if (indexOfNewLine == -1 || indexOfNewLine > len)
                {
                    int spaceAfter = txt.LastIndexOf(' ', len);
                    // A space at index 0 is not used as a break, so the text falls through to a
                    // hard cut at len.
                    if (spaceAfter > 0)
                    {
                        return txt.Substring(0, spaceAfter) + '\n' + SplitContentLength(txt.Substring(spaceAfter + 1), len);
                    }
                    else
                    {
                        return txt.Substring(0, len) + '\n' + SplitContentLength(txt.Substring(len), len);
                    }
                }
                else
                {
                    return txt.Substring(0, indexOfNewLine) + '\n' + SplitContentLength(txt.Substring(indexOfNewLine + 1), len);
                }

            }
        }

        /// <summary>
        /// Builds an entry with the article image and author tooltip, whose single child shows the
        /// description and opens the link through ad_Click.
        /// </summary>
        private ToolStripMenuItem AddAdvert(INewsArticle article)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(article.Title, article.Image);
            item.ToolTipText = article.Author;
            ToolStripMenuItem detail = (ToolStripMenuItem)item.DropDownItems.Add(article.Description);
            detail.Click += new EventHandler(ad_Click);
            detail.Tag = article;

            item.Font = new System.Drawing.Font(item.Font, System.Drawing.FontStyle.Regular);
            detail.Font = new System.Drawing.Font(item.Font, System.Drawing.FontStyle.Regular);
            return item;
        }

        /// <summary>
        /// Returns the submenu an article entry should go under, creating it if needed. A domain
        /// that is neither empty nor "default" gets a top-level item, with the category nested
        /// below it; otherwise the category is top level. For example, domain "news" with category
        /// "sport" gives a top-level "news" holding "sport".
        /// </summary>
        private ToolStripMenuItem FindOrCreateCategory(IList<ToolStripItem> items, string domain, string category)
        {
            #region find or create a top level category
            ToolStripMenuItem domainItem = null;
            if (category == "")
            { //special case - just a domain
                return null;
            }
            if (domain != "" && domain != "default")
            {
                foreach (ToolStripItem parent in items)
                {
                    // No break here, so when several top-level entries share the domain text, the
                    // last one is used.
                    if (parent.Text == domain)
                    {
                        //continue to look for child
                        domainItem = (ToolStripMenuItem)parent;
                    }
                }
                if (domainItem == null)
                {//need to create the parent
                    domainItem = new ToolStripMenuItem(domain, null, null, domain);
                    items.Add(domainItem);
                }
            }
            #endregion
            #region find or create a sub item, or if there is no domani, a top level item
            if (domainItem != null)
            {
                //find or create a child
                foreach (ToolStripItem child in domainItem.DropDownItems)
                {
                    if (child.Text == category)
                    {
                        return (ToolStripMenuItem)child;
                    }
                }
            }
            else
            {
                // Without a domain, any top-level entry whose text equals the category name is
                // reused, whatever it holds.
                foreach (ToolStripItem parent in items)
                {
                    if (parent.Text == category)
                    {
                        return (ToolStripMenuItem)parent;
                    }
                }
            }
            //make a new item
            ToolStripMenuItem newitem = new ToolStripMenuItem(category, null, null, category);
            // Bold is set only when the category item is created. Its domain parent is made bold
            // here too but is never set back to regular by this method.
            if (_newsfeed.NumberUnreadArticlesInCategory(new CATEGORY(domain, category)) > 0)
            {
                newitem.Font = new System.Drawing.Font(newitem.Font, System.Drawing.FontStyle.Bold);
                if (domainItem != null)
                {
                    domainItem.Font = new System.Drawing.Font(domainItem.Font, System.Drawing.FontStyle.Bold);
                }
            }
            else
            {
                newitem.Font = new System.Drawing.Font(newitem.Font, System.Drawing.FontStyle.Regular);
            }

            if (domainItem == null)
            {
                items.Add(newitem);
            }
            else
            {
                domainItem.DropDownItems.Add(newitem);
            }
            return newitem;
            #endregion
        }

        /// <summary>
        /// The sender is the detail item, so the article comes from its parent entry. The article
        /// is marked read before its link is opened, and any exception is dropped.
        /// </summary>
        private void Item_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                INewsArticle article = (INewsArticle)item.OwnerItem.Tag;
                article.IsRead = true;
                OpenWebLink(article.Link);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// More than two seconds between the latest open and this close marks the article read;
        /// opened at 10:00:00 and closed at 10:00:03 counts, a one-second glance does not.
        /// </summary>
        void item_DropDownClosed(object sender, EventArgs e)
        {//the menu has closed - if at least a couple of seconds have gone
            //by the user has seen it
            if (DateTime.Now - _articlePreviewedAt > new TimeSpan(0,0,2))
            {
                INewsArticle article = (INewsArticle)((ToolStripMenuItem)sender).Tag;
                article.IsRead = true;

                if (ReadCountChangedEvent != null)
                {
                    ReadCountChangedEvent(this, EventArgs.Empty);
                }
            }
        }

        void item_DropDownOpened(object sender, EventArgs e)
        {
            _articlePreviewedAt = DateTime.Now;
        }

        private void Comment_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The article is marked read before the matching enclosure is looked up. The first
        /// enclosure whose URL ends with the entry's text is opened, then the loop stops.
        /// </summary>
        private void Enclosure_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem item = (ToolStripMenuItem)sender;
            INewsArticle article = (INewsArticle)item.OwnerItem.Tag;
            article.IsRead = true;

            //we don't have a link back to the enclosure from the menu, so match on the file name.
            string fileName = item.Text;
            foreach (INewsEnclosure enclosure in article.Enclosures)
            {
                if (enclosure.URL.ToString().EndsWith(fileName))
                {
                    // As in the other handlers, a browser that fails to start ends the click.
                    try { OpenWebLink(enclosure.URL.ToString()); }
                    catch (Exception) { }
                    break;

                }
            }
        }

        private void ad_Click(object sender, EventArgs e)
        {
            try
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                INewsArticle article = (INewsArticle)item.Tag;
                OpenWebLink(article.Link);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Delegates to the feed; entries restyle through the IsReadChanged events it may raise.
        /// </summary>
        private void MarkAllRead_Click(object sender, EventArgs e)
        {
            _newsfeed.MarkAllRead();
        }
        /// <summary>
        /// Opens the purchase page directly through Process.Start, without the scheme check
        /// OpenWebLink applies.
        /// </summary>
        private void Purchase_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.newsvendor.example/purchase.html");
        }

        /// <summary>
        /// Only top-level entries are compared by Tag, and the font is rebuilt from the entry's
        /// current font with the new style.
        /// </summary>
        void article_IsReadChanged(object sender, EventArgs e)
        {
            foreach (ToolStripItem item in _lastMadeArticles)
            {
                if (item.Tag == sender)
                {
                    item.Font = new System.Drawing.Font(item.Font, (((INewsArticle)sender).IsRead) ? System.Drawing.FontStyle.Regular : System.Drawing.FontStyle.Bold);
                }
                //going to assume it doesn't matter too much if we
                //don't color an uncategorised item
            }
        }

        void article_ImageChanged(object sender, EventArgs e)
        {
            // Checks each top-level item, and else its direct children, which covers articles
            // under a category without a domain. Articles under a domain are one level deeper and
            // are not reached.
            foreach (ToolStripItem item in _lastMadeArticles)
            {
                if (item.Tag == sender)
                {
                    // SetItemImage moves the assignment to the UI thread when the event comes from
                    // another thread.
                    SetItemImage(item, ((INewsArticle)sender).Image);
                }
                else if (item is ToolStripMenuItem && ((ToolStripMenuItem)item).HasDropDownItems)
                {
                    foreach (ToolStripItem i in ((ToolStripMenuItem)item).DropDownItems)
                    {
                        if (i.Tag == sender)
                        {
                            SetItemImage(i, ((INewsArticle)sender).Image);
                        }
                    }
                }
            }
        }
        private delegate void ItemImageHandler(ToolStripItem item, Image image);
        /// <summary>
        /// Same marshalling pattern as UpdateCommentsForArticle: it re-invokes itself on the
        /// owner's thread, then assigns the image.
        /// </summary>
        private void SetItemImage(ToolStripItem item, Image image)
        {
            if (item.Owner.InvokeRequired)
            {
                item.Owner.Invoke(new ItemImageHandler(SetItemImage), new object[] { item, image });
            }
            else
            {
                item.Image = image;
            }
        }
    }
}
