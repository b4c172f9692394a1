/*
 * Shows unread article titles from a set of feeds on the inherited ticker. Each feed URL is
 * resolved through NewsFeeds, and its status and unread-count events both go to the same refresh,
 * which passes the feed title and its unread titles to SetItems.
 */
using System;
using System.Collections.Generic;
using Calritia.RSS;

namespace Calritia.RSS.Controls
{
    public sealed class RssNewsTicker : NewsTicker
    {
        public void ShowUnread(string[] feeds)
        {

            foreach (string s in feeds)
            {
                // Each string must be an absolute URI, or the Uri constructor throws and the
                // remaining feeds are not set up.
                INewsFeed newsFeed = NewsFeeds.NewsFeed(new Uri(s));
                newsFeed.StatusChanged += new EventHandler(feed_StatusChanged);
                newsFeed.UnreadCountChanged += new EventHandler(feed_StatusChanged);
                SetFeedString(newsFeed);
            }
        }

        private void SetFeedString(INewsFeed feed)
        {

            // Feeds not yet retrieved are left out; a later StatusChanged calls this again.
            if (feed.WebStatus != Calritia.RSS.WEB_STATUS.Retrieved)
            {
                return;
            }

            List<string> subfeeds = new List<string>();
            if (feed.NumberUnreadArticles > 0)
            {
                foreach (INewsArticle article in feed.Articles)
                {
                    if (!article.IsRead)
                    {
                        string title = article.Title;
                        // Keeps only the first line of a title: "Headline\r\nmore" becomes
                        // "Headline". A break at index 0 is not cut, and Trim then removes it.
                        int i = title.IndexOf('\r');
                        if (i > 0)
                        {
                            title = title.Substring(0, i);
                        }
                        i = title.IndexOf('\n');
                        if (i > 0)
                        {
                            title = title.Substring(0, i);
                        }
                        subfeeds.Add(title.Trim());
                    }
                }
            }
            SetItems(feed.Title, subfeeds);
        }

        private void feed_StatusChanged(object sender, EventArgs e)
        {
            SetFeedString((INewsFeed)sender);
        }
    }
}
