/*
 * Exercises the controls that make up FeedTray's menu, each inside Ui.Run. MenuItemCollection
 * turns a retrieved feed into article items, and the advert and version items fill their
 * drop-downs from feeds fetched in the background. The ticker and the comments dialog are driven
 * the way a user would drive them. Each test builds a control, then calls EndInit or a build
 * method. Where the work ends asynchronously, it polls with Ui.WaitFor before asserting on texts
 * and drop-down entries. Private members with no public surface are reached by reflection, such as
 * an article's IsReadChanged handlers and the Dispose(bool) path a finalizer takes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Calritia.RSS;
using Calritia.RSS.Controls;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// The controls (003) that FeedTray's menu is made of.
    /// </summary>
    public class ControlsTests
    {
        /// <summary>
        /// Sample feed shared by several tests; the assertions expect its articles to be titled
        /// "Science story 1" and upward, in feed order.
        /// </summary>
        private static readonly Uri Science = new Uri("http://www.samples.example/science.xml");

        /// <summary>
        /// Finds the one item whose Text equals text and casts it. Single throws when the entry is
        /// missing or duplicated, so either case fails the test. Form1Tests also uses this helper.
        /// </summary>
        internal static T Item<T>(ToolStripItemCollection items, string text) where T : ToolStripItem
        {
            return (T)items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        [Fact]
        public void ArticleItemsOfAnUnregisteredDownload()
        {
            Ui.Run(delegate
            {
                MenuItemCollection collection = new MenuItemCollection(LibraryTests.Retrieved(Science));
                // false asks for a flat list; the grouped form is built in the next test with
                // true.
                ToolStripItem[] items = collection.MakeArticleItems(false);

                Assert.Equal("&Mark All Read", items[0].Text);
                Assert.Equal("&Purchase Calritia RssDeveloperPack", items[1].Text);
                Assert.IsType<ToolStripSeparator>(items[2]);
                // Articles keep feed order, and only the first ten appear, although the feed holds
                // more.
                Assert.Equal(Enumerable.Range(1, 10).Select(i => "Science story " + i), items.Skip(3).Take(10).Select(i => i.Text));
                Assert.StartsWith("Only 10 articles", items.Last().Text);
                // 14 = Mark All Read + purchase entry + separator + 10 articles + the closing
                // "Only 10 articles" notice.
                Assert.Equal(14, items.Length);

                ToolStripMenuItem first = (ToolStripMenuItem)items[3];
                // Bold marks an unread article; a later test sees it turn plain once the article
                // is read.
                Assert.True(first.Font.Bold);
                // The article's drop-down holds the comments entry, then the description, then one
                // entry per enclosure named by its file name.
                Assert.Equal(new[] { "Read / Make Comments", "What was found in study 1.", "launch.mp3" },
                    first.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.IsType<HtmlToolStripItem>(first.DropDownItems[1]);
            });
        }

        [Fact]
        public void ArticleItemsAreGroupedByDomainAndCategory()
        {
            Ui.Run(delegate
            {
                // true groups the articles; the test expects a "Topic" menu with "Space" and
                // "Biology" beneath it.
                ToolStripItem[] items = new MenuItemCollection(LibraryTests.Retrieved(Science)).MakeArticleItems(true);

                // The items go on a throwaway ToolStrip only so Item can search them as a
                // ToolStripItemCollection.
                ToolStripMenuItem topic = Item<ToolStripMenuItem>(new ToolStrip(items).Items, "Topic");
                ToolStripMenuItem space = Item<ToolStripMenuItem>(topic.DropDownItems, "Space");
                Assert.Equal("Science story 1", space.DropDownItems[0].Text);
                // Five articles of the sample feed fall under Biology.
                Assert.Equal(5, Item<ToolStripMenuItem>(topic.DropDownItems, "Biology").DropDownItems.Count);
            });
        }

        [Fact]
        public void DescriptionEntryAndMarkAllReadMarkArticlesRead()
        {
            Ui.Run(delegate
            {
                // The description is escaped twice in the XML, so it decodes to markup holding an
                // &amp; entity; the menu is expected to show only the plain text.
                INewsFeed feed = LibraryTests.Retrieved(Ui.FeedFile(Ui.Rss("<title>Read From The Menu</title>"
                    + "<item><title>First</title><description>&lt;b&gt;Bold&lt;/b&gt; &amp;amp; plain</description></item>"
                    + "<item><title>Second</title><enclosure url=\"http://x.example/second.mp3\" length=\"1\" type=\"audio/mpeg\"/></item>")));
                MenuItemCollection collection = new MenuItemCollection(feed);
                // Built twice on purpose: the second build must not leave the first build's
                // handlers on the articles.
                collection.MakeArticleItems(false);
                ToolStripItem[] items = collection.MakeArticleItems(false);
                ToolStripMenuItem first = (ToolStripMenuItem)items.Single(i => i.Text == "First");
                // A rebuild leaves one handler of the collection on each article.
                EventHandler handlers = (EventHandler)typeof(NewsArticle).GetField("IsReadChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(feed["First"]);
                // GetInvocationList exposes each subscriber of the private event field; Single
                // fails if a handler from the first build stayed on.
                Assert.Single(handlers.GetInvocationList(), h => h.Target == collection);

                ToolStripItem description = first.DropDownItems[0];
                Assert.Equal("Bold & plain", description.Text);
                // Clicking the description marks only its own article read and clears that entry's
                // bold font; the other article stays unread.
                description.PerformClick();
                Assert.True(feed["First"].IsRead);
                Assert.False(first.Font.Bold);
                Assert.False(feed["Second"].IsRead);

                // No browser starts here; the enclosure's click still marks its article read.
                Item<ToolStripItem>(((ToolStripMenuItem)items.Single(i => i.Text == "Second")).DropDownItems, "second.mp3").PerformClick();
                Assert.True(feed["Second"].IsRead);

                // items[0] is Mark All Read, which leaves the feed with no unread articles.
                items[0].PerformClick();
                Assert.Equal(0, feed.NumberUnreadArticles);
            });
        }

        [Fact]
        public void AdvertItemsShowTheFixedAndTheOtherAdvert()
        {
            Ui.Run(delegate
            {
                // Two adverts from one feed: the fixed item, and one with IsFixedItem off, which
                // is expected to show a different advert.
                CalritiaAdvertMenuItem fixedItem = new CalritiaAdvertMenuItem();
                CalritiaAdvertMenuItem otherItem = new CalritiaAdvertMenuItem();
                otherItem.IsFixedItem = false;
                // Both items go on a menu before EndInit, so their drop-downs belong to a menu
                // strip.
                new ContextMenuStrip().Items.AddRange(new ToolStripItem[] { fixedItem, otherItem });
                // Mono opens a drop-down with the mouse only if its items were added on the menu's thread.
                Thread addedOn = null;
                // Records which thread adds the drop-down entry, which arrives only after the
                // background download.
                fixedItem.DropDown.ItemAdded += delegate { addedOn = Thread.CurrentThread; };
                // EndInit starts loading the advert into each item.
                fixedItem.EndInit();
                otherItem.EndInit();
                // The advert feed is downloaded once per process; this downloads it again, as its
                // first use does, in case an earlier test was that first use.
                ((INewsFeed)typeof(MonthlyAdvert).GetField("ADVERT", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Retrieve();
                // Each item shows exactly one entry once its advert has arrived.
                Ui.WaitFor(() => fixedItem.DropDownItems.Count == 1 && otherItem.DropDownItems.Count == 1);

                // The entry must have been added on this test's UI thread, not on the download
                // thread.
                Assert.Same(Thread.CurrentThread, addedOn);
                Assert.Equal("Calritia Feed Readers", fixedItem.Text);
                Assert.Equal("Register FeedTray", otherItem.Text);

                Assert.Equal("sales@vendor.example", fixedItem.ToolTipText);
                Assert.Equal("Every feed on your desktop.", fixedItem.DropDownItems.Cast<ToolStripItem>().Single().Text);
                Assert.Equal("Read every article of your feeds.", otherItem.DropDownItems.Cast<ToolStripItem>().Single().Text);
            });
        }

        /// <summary>
        /// Puts a version item on a context menu, sets AppName and URL, and starts the check with
        /// EndInit, then waits until the item has a text. Showing the strip and opening the item's
        /// drop-down before closing again runs the opening code, so callers can read the drop-down
        /// entries afterwards.
        /// </summary>
        private static VersionNotificationMenuItem CheckedVersionItem(Uri versions)
        {
            VersionNotificationMenuItem item = new VersionNotificationMenuItem();
            ContextMenuStrip strip = new ContextMenuStrip();
            strip.Items.Add(item);
            item.AppName = "FeedTray";
            item.URL = versions;
            item.EndInit();
            Ui.WaitFor(() => !string.IsNullOrEmpty(item.Text));
            strip.Show(0, 0);
            item.ShowDropDown();
            strip.Close();
            return item;
        }

        [Fact]
        public void VersionItemSaysWhetherTheProgramIsUpToDateRightAfterTheFirstCheck()
        {
            Ui.Run(delegate
            {
                // A description split by a newline becomes one entry per line, after "Update Now".
                VersionNotificationMenuItem newer = CheckedVersionItem(Ui.FeedFile(Ui.Rss("<title>Versions</title>"
                    + "<item><title>FeedTray v99.0</title><description>Faster\nSmaller</description></item>")));
                // 99.0 is newer than the test program's version, so the item announces the update.
                Assert.Equal("FeedTray has been updated to 99.0", newer.Text);
                Assert.Equal(new[] { "Update Now", "Faster", "Smaller" }, newer.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                // An older version leaves the item saying it is up to date, with an empty
                // drop-down.
                VersionNotificationMenuItem older = CheckedVersionItem(Ui.FeedFile(Ui.Rss("<title>Versions</title><item><title>FeedTray v1.0</title></item>")));
                Assert.Equal("This program is up to date", older.Text);
                Assert.Empty(older.DropDownItems);

                // A versions file that cannot be read gives the unavailable text instead of an
                // exception.
                Assert.Equal("Version information unavailable", CheckedVersionItem(new Uri("file:///nonexistent/versions.xml")).Text);

                VersionNotificationMenuItem missing = CheckedVersionItem(Ui.FeedFile(Ui.Rss("<title>Versions</title>"
                    + "<item><title>FeedTray v98.0</title><link>http://www.fabrikam.example/MissingSetup.exe</link></item>")));
                // The first entry is Update Now; downloading a setup file that is not there ends
                // with the failure text.
                missing.DropDownItems[0].PerformClick();
                Ui.WaitFor(() => missing.Text == "Could not download FeedTray");

                // An item whose address is not set yet, in a drop-down that opens.
                ToolStripMenuItem parent = new ToolStripMenuItem("Versions");
                VersionNotificationMenuItem unset = new VersionNotificationMenuItem();
                parent.DropDownItems.Add(unset);
                ContextMenuStrip strip = new ContextMenuStrip();
                strip.Items.Add(parent);
                // No URL is set before EndInit; the test passes if showing the strip and opening
                // the drop-down throw nothing, since no assert follows.
                unset.EndInit();
                strip.Show(0, 0);
                parent.ShowDropDown();
                strip.Close();
            });
        }

        [Fact]
        public void DisposedVersionItemLeavesTheCheckToTheOthers()
        {
            Ui.Run(delegate
            {
                Uri versions = Ui.FeedFile(Ui.Rss("<title>Versions</title><item><title>FeedTray v1.0</title></item>"));
                // Owner is the ContextMenuStrip built in CheckedVersionItem; disposing it disposes
                // the item too. VersionChecker.Get hands back the checker for the address, and a
                // new listener must still hear the next check.
                CheckedVersionItem(versions).Owner.Dispose();
                bool heard = false;
                VersionChecker.Get(versions).Version_Checked += delegate { heard = true; };

                VersionChecker.Get(versions).Check();
                Ui.WaitFor(() => heard);
            });
        }

        [Fact]
        public void FinalizedVersionItemDoesNotWaitForTheEndedThreadOfItsMenu()
        {
            // Mono marshals every thread's Send to the thread that made the first control: the UI thread.
            Ui.Run(delegate { });
            // The item is created on this thread, then put on a menu whose handle is made on a
            // thread that ends at once.
            VersionNotificationMenuItem item = new VersionNotificationMenuItem();
            Thread menuThread = new Thread(delegate () { new ContextMenuStrip().Items.Add(item); item.Owner.CreateControl(); });
            menuThread.Start();
            menuThread.Join();

            // Dispose(false) is the call a finalizer makes. It runs on a background thread, so a
            // hang shows up as the five-second Join returning false instead of blocking the test
            // run.
            MethodInfo dispose = typeof(VersionNotificationMenuItem).GetMethod("Dispose", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            Thread finalizer = new Thread(delegate () { dispose.Invoke(item, new object[] { false }); });
            finalizer.IsBackground = true;
            finalizer.Start();
            Assert.True(finalizer.Join(5000));
        }

        [Fact]
        public void NewsTickerListsTheUnreadTitlesOfItsFeeds()
        {
            Ui.Run(delegate
            {
                // Two articles; the second is marked read through the library before the ticker
                // reads the feed.
                Uri url = Ui.FeedFile(Ui.Rss("<title>Ticker Feed</title><item><title>Unread one</title></item><item><title>Read one</title></item>"));
                LibraryTests.Retrieved(url)["Read one"].IsRead = true;
                RssNewsTicker ticker = new RssNewsTicker();
                ticker.Show();
                // ShowUnread takes feed addresses as strings; the text is expected to start with
                // the feed title, a colon, the unread title and a bar.
                ticker.ShowUnread(new[] { url.ToString() });
                Ui.WaitFor(() => ticker.Text.StartsWith("Ticker Feed: Unread one | "));
                Assert.DoesNotContain("Read one", ticker.Text);
                ticker.Close();
            });
        }

        [Fact]
        public void CommentSentFromTheCommentsDialogReachesTheCommentAddress()
        {
            Ui.Run(delegate
            {
                ToolStripItem[] items = new MenuItemCollection(LibraryTests.Retrieved(Science)).MakeArticleItems(false);
                ToolStripMenuItem article = (ToolStripMenuItem)items.Single(i => i.Text == "Science story 1");
                bool shown = false;
                // Ui.Answer handles the CommentsForm that the click below opens: it fills in the
                // form, sends a comment, waits until the comment is listed, then closes the form.
                // shown is checked right after PerformClick, so the handler must have run by the
                // time the click returns.
                Ui.Answer<CommentsForm>(delegate (CommentsForm form)
                {
                    UserCommentsControl comments = Ui.Field<UserCommentsControl>(form, "comments");
                    Ui.WaitFor(() => comments.Controls.Count > 0);
                    Ui.Field<TextBox>(form, "fromEmail").Text = "dialog@samples.example";
                    Ui.Field<TextBox>(form, "comment").Text = "Sent from the dialog";
                    Ui.Field<Button>(form, "send").PerformClick();
                    Ui.WaitFor(() => comments.Controls.Cast<Control>().Any(c => Ui.Field<TextBox>(c, "text").Text == "Sent from the dialog"));
                    shown = true;
                    form.Close();
                });
                // The first entry of an article's drop-down is Read / Make Comments.
                article.DropDownItems[0].PerformClick();
                Assert.True(shown);
            });
        }
    }
}
