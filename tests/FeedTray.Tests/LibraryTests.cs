/*
 * Drives the feed library on temporary feed files and checks what it parses, edits and keeps.
 * Retrieved is the shared helper, which WebTests also uses: it makes a feed for an address,
 * subscribes to ObjectRetrieved, calls Retrieve and pumps the UI thread until that event has
 * fired. Every test runs its body through Ui.Run on the single UI thread. Feed lists and read
 * marks live statically in NewsFeeds and in feeds.xml, so FeedListIsKeptInFeedsXml removes the
 * feed it adds, and ReloadFeedsXml clears the cached document to force a fresh read from disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Calritia.RSS;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// The feed library (002) on feed files, which need no server.
    /// </summary>
    public class LibraryTests
    {
        internal static INewsFeed Retrieved(Uri url)
        {
            // The caller pumps until ObjectRetrieved fires, so this works for file and http
            // addresses alike and returns the feed whether the download succeeded or ended in
            // error.
            INewsFeed feed = NewsFeeds.NewsFeed(url);
            int done = 0;
            // Subscribing before Retrieve means the event cannot fire unseen; a counter rather
            // than a flag lets the wait end on the first call of the event.
            feed.ObjectRetrieved += delegate { done++; };
            feed.Retrieve();
            // The wait pumps messages, which lets events raised from download threads reach this
            // UI thread; without it the condition would never change.
            Ui.WaitFor(() => done > 0);
            return feed;
        }

        [Fact]
        public void RssFeedIsParsedWithHeaderItemsEnclosuresAndCategories()
        {
            Ui.Run(delegate
            {
                // The first item has two titles; the test expects the first one to win. The second
                // item has only a title.
                INewsFeed feed = Retrieved(Ui.FeedFile(Ui.Rss("<title>Parsed</title>"
                    + "<item><title>One</title><title>Ignored</title><guid>1</guid><category domain=\"Topic\">Space</category>"
                    + "<enclosure url=\"http://x.example/a.mp3\" length=\"12\" type=\"audio/mpeg\"/></item>"
                    + "<item><title>Two</title></item>")));

                Assert.Equal(WEB_STATUS.Retrieved, feed.WebStatus);
                Assert.Equal("Parsed", feed.Title);
                Assert.Equal("One", feed.Articles[0].Title);
                // The category's domain attribute becomes the first value and the element text the
                // second.
                Assert.Equal(new CATEGORY("Topic", "Space"), feed.Articles[0].Categories.Single());
                Assert.Equal(new Uri("http://x.example/a.mp3"), feed.Articles[0].Enclosures.Single().URL);
                // The enclosure's length attribute, 12, is expected to come back as Size.
                Assert.Equal(12, feed.Articles[0].Enclosures[0].Size);
                // The second item has no guid, yet the indexer still finds it by the string "Two".
                Assert.Equal("Two", feed["Two"].Title);
            });
        }

        [Fact]
        public void AtomAndICalAreChosenByContent()
        {
            Ui.Run(delegate
            {
                // No rss wrapper is used here: the Atom namespace on the root alone has to select
                // the Atom reader.
                INewsFeed atom = Retrieved(Ui.FeedFile("<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Atom Feed</title>"
                    + "<entry><title>Entry</title><id>urn:1</id><link href=\"http://x.example/entry\"/><content>Body</content></entry></feed>"));
                Assert.Equal("Atom Feed", atom.Title);
                // Atom's id, content and link href are expected to map onto ID, Description and
                // Link.
                Assert.Equal("urn:1", atom.Articles[0].ID);
                Assert.Equal("Body", atom.Articles[0].Description);
                Assert.Equal("http://x.example/entry", atom.Articles[0].Link);

                // Lines end in CR LF, as calendar files usually do.
                INewsFeed ical = Retrieved(Ui.FeedFile(("BEGIN:VCALENDAR\nX-WR-CALNAME:Meetings\n"
                    + "BEGIN:VEVENT\nSUMMARY:Standup\nDTSTART;TZID=Europe/London:20240315T093000\nEND:VEVENT\n"
                    + "BEGIN:VEVENT\nSUMMARY:Standup\nDTSTART:20240316T093000\nEND:VEVENT\n"
                    + "BEGIN:VEVENT\nSUMMARY:Review: part 2\nDTSTART;VALUE=DATE:20240317\nEND:VEVENT\n"
                    + "BEGIN:VTODO\nSUMMARY:Write the notes\nEND:VTODO\nEND:VCALENDAR\n").Replace("\n", "\r\n")));
                Assert.Equal("Meetings", ical.Title);
                // Two events share the SUMMARY "Standup"; the test expects the second article to
                // be "Review: part 2", not the second Standup, and a colon inside a value must not
                // cut the text.
                Assert.Equal(new[] { "Standup", "Review: part 2" }, ical.Articles.Take(2).Select(a => a.Title));
                // Worked example: DTSTART 20240315T093000, with a TZID parameter, is expected as
                // the category value "15/03 09:30", day and month then hours and minutes.
                Assert.Contains(new CATEGORY("Start Time", "15/03 09:30"), ical.Articles[0].Categories);
                // A date-only DTSTART (VALUE=DATE) 20240317 yields "17/03", with no time part.
                Assert.Contains(new CATEGORY("Start Time", "17/03"), ical.Articles[1].Categories);
            });
        }

        [Fact]
        public void FeedListIsKeptInFeedsXml()
        {
            Ui.Run(delegate
            {
                Uri url = new Uri("http://www.samples.example/listed.xml");
                int changes = 0;
                EventHandler changed = delegate { changes++; };
                // NewsFeeds is static, so the handler would outlive this test unless the finally
                // block removes it.
                NewsFeeds.FeedListChanged += changed;
                try
                {
                    // The list is expected to hold this default address before anything is added.
                    Assert.Contains("http://www.calritia.example/calritia.xml", NewsFeeds.URLs);
                    NewsFeeds.AddFeed(url);
                    Assert.Contains(url.ToString(), NewsFeeds.URLs);
                    // Adding must write feeds.xml to disk at once, not only change the list in
                    // memory.
                    Assert.Contains(url.ToString(), File.ReadAllText(FeedsXml));
                    NewsFeeds.DeleteFeed(url);
                    Assert.DoesNotContain(url.ToString(), NewsFeeds.URLs);
                    // Two changes: one raised by AddFeed and one by DeleteFeed.
                    Assert.Equal(2, changes);
                }
                finally
                {
                    NewsFeeds.FeedListChanged -= changed;
                }
            });
        }

        private static string FeedsXml
        {
            // The list file sits in an application folder under the user's roaming ApplicationData
            // folder.
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calritia"), "feeds.xml"); }
        }

        /// <summary>
        /// Drops the loaded document, so the next use reads feeds.xml again.
        /// </summary>
        private static void ReloadFeedsXml()
        {
            // This sets the private static field _doc to null. If the field were renamed, GetField
            // would return null and SetValue would throw a NullReferenceException.
            typeof(NewsFeeds).GetField("_doc", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        [Fact]
        public void ReadStateIsKeptPerFeedTitleEvenWithBothQuoteKinds()
        {
            Ui.Run(delegate
            {
                // The title holds both an apostrophe and double quotes, so any lookup of read
                // marks by title must cope with both quote kinds.
                string title = "Bob's \"Read\" Feed";
                // The feed file writes the double quotes as &quot; entities; after parsing, the
                // title must equal the plain string above.
                INewsFeed feed = Retrieved(Ui.FeedFile(Ui.Rss("<title>Bob's &quot;Read&quot; Feed</title>"
                    + "<item><title>A</title><guid>a</guid></item><item><title>B</title><guid>b</guid></item>")));

                feed["A"].IsRead = true;
                // The read mark is looked up by feed title and article guid, here "a".
                Assert.True(NewsFeeds.IsArticleRead(title, "a"));
                Assert.False(feed["B"].IsRead);
                feed.MarkAllRead();
                // Clearing the cached document makes the next checks read feeds.xml again, so they
                // show that the marks were saved to disk.
                ReloadFeedsXml();
                Assert.True(feed["B"].IsRead);
                Assert.True(NewsFeeds.IsArticleRead(title, "a"));
                // Both articles are read, so the unread count drops to zero.
                Assert.Equal(0, feed.NumberUnreadArticles);
            });
        }

        [Fact]
        public void ReadMarksOfArticlesGoneFromTheFeedAreDroppedAfterADownload()
        {
            Ui.Run(delegate
            {
                Uri url = Ui.FeedFile(Ui.Rss("<title>Shrinking</title><item><title>Old</title><guid>old</guid></item><item><title>Kept</title><guid>kept</guid></item>"));
                INewsFeed feed = Retrieved(url);
                // Marks both "old" and "kept" as read before the feed shrinks.
                feed.MarkAllRead();
                // Overwrites the same file so the feed now has only "kept"; the title stays
                // "Shrinking", so the read marks are still looked up under it.
                File.WriteAllText(url.LocalPath, Ui.Rss("<title>Shrinking</title><item><title>Kept</title><guid>kept</guid></item>"));
                Retrieved(url);

                // After the second download the mark for "old", gone from the feed, is expected to
                // be dropped, while the mark for "kept" stays.
                Assert.False(NewsFeeds.IsArticleRead("Shrinking", "old"));
                Assert.True(NewsFeeds.IsArticleRead("Shrinking", "kept"));
            });
        }

        [Fact]
        public void EditedFeedIsSavedAndLoadsBackTheSame()
        {
            Ui.Run(delegate
            {
                Uri source = Ui.FeedFile(Ui.Rss("<title>Editable</title><item><title>First</title><guid>f</guid>"
                    + "<enclosure url=\"http://x.example/gone.mp3\" length=\"1\" type=\"audio/mpeg\"/></item>"));
                IEditableNewsFeed feed = NewsFeeds.LoadForEditing(source, "editor@samples.example", null);
                // The wait is on WebStatus, not on an event, because the load runs on its own and
                // ends when the status becomes Retrieved.
                Ui.WaitFor(() => feed.WebStatus == WEB_STATUS.Retrieved);
                int changes = 0;
                feed.ArticleChanged += delegate { changes++; };

                feed.AddNewArticle("Second");
                IEditableNewsArticle first = feed.EditArticle("First");
                first.Title = "Renamed";
                first.SetCategory("Topic", "Space");
                first.AddEnclosure(new Uri("http://x.example/kept.mp3"), "audio/mpeg", 10);
                first.RemoveEnclosure(new Uri("http://x.example/gone.mp3"));
                // Five edits are made above, and the test expects exactly two ArticleChanged
                // events from them.
                Assert.Equal(2, changes);

                // GetTempFileName creates an empty file; its path becomes a file URI, and the URI
                // text is passed to SaveCopyAs.
                Uri copy = new Uri(Path.GetTempFileName());
                feed.SaveCopyAs(copy.ToString());
                // The saved pubDate must use the form with a three-letter day, a two-digit day of
                // month, a three-letter month, a four-digit year, a time and "GMT".
                Assert.Matches(@"<pubDate>\w{3}, \d{2} \w{3} \d{4} \d{2}:\d{2}:\d{2} GMT</pubDate>", File.ReadAllText(copy.LocalPath));
                IEditableNewsFeed loaded = NewsFeeds.LoadForEditing(copy, "editor@samples.example", null);
                Ui.WaitFor(() => loaded.WebStatus == WEB_STATUS.Retrieved);

                // The new article is appended after the renamed one, so the order is Renamed,
                // Second.
                Assert.Equal(new[] { "Renamed", "Second" }, loaded.Articles.Select(a => a.Title));
                Assert.Equal(new CATEGORY("Topic", "Space"), loaded["Renamed"].Categories.Single());
                INewsEnclosure enclosure = loaded["Renamed"].Enclosures.Single();
                // The removed enclosure is gone and only the added one, with size 10, remains.
                Assert.Equal("http://x.example/kept.mp3", enclosure.URL.ToString());
                Assert.Equal(10, enclosure.Size);
            });
        }

        [Fact]
        public void VersionInfoIsReadFromTheVersionArticleWhenTheCheckEnds()
        {
            Ui.Run(delegate
            {
                // Worked example: the item title "FeedTray v1.2.3" is expected to give the
                // application name "FeedTray" and version 1.2.3, and the description "One\nTwo" to
                // give two features split at the newline.
                VersionChecker checker = VersionChecker.Get(Ui.FeedFile(Ui.Rss("<title>Versions</title>"
                    + "<item><title>FeedTray v1.2.3</title><description>One\nTwo</description><link>http://x.example/setup.exe</link>"
                    + "<category domain=\"RequiresRestart\">True</category></item>")));
                VersionInfo info = VersionInfo.Empty;
                // The result is read inside the Version_Checked handler, so it is taken once the
                // check has ended.
                checker.Version_Checked += delegate { info = checker["FeedTray"]; };
                checker.Check();
                // Empty is the starting value, so the wait ends only once the handler has stored
                // real information.
                Ui.WaitFor(() => !info.IsEmpty());

                Assert.Equal("FeedTray", info.AppName);
                Assert.Equal(new Version(1, 2, 3), info.LatestVersion);
                Assert.Equal(new[] { "One", "Two" }, info.Features);
                Assert.Equal("http://x.example/setup.exe", info.Link);
                // The category with domain RequiresRestart and text True sets this flag.
                Assert.True(info.RequiresRestart);
            });
        }
    }
}
