/*
 * Tests RssMenu, a menu entry that shows one feed, and FlashingNotificationIcon, the tray icon
 * that blinks. Menu builds an RssMenu with its Remove entry and unread count turned on and places
 * it in a ContextMenuStrip. Retrieve starts a download and pumps the UI thread until
 * WebStatus_Changed reports Retrieved or Error. The tests then read the menu's Text, counts and
 * drop-down items, click entries to mark articles read, and sample the icon over time to see
 * whether it blinks.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calritia.RSS;
using Calritia.RSS.Controls;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// A feed's menu and the tray icon, joined as Form1 joins them.
    /// </summary>
    public class RssMenuTests
    {
        private static RssMenu Menu(Uri url)
        {
            RssMenu menu = new RssMenu();
            menu.ShowRemoveMe = true;
            menu.ShowUnreadCountInTitle = true;
            menu.URL = url;
            // The menu is placed in a strip, as it would be in the tray's context menu, before it
            // is retrieved.
            new ContextMenuStrip().Items.Add(menu);
            return menu;
        }

        /// <summary>
        /// Retrieves the menu's feed and waits until the menu has shown the outcome.
        /// </summary>
        internal static void Retrieve(RssMenu menu)
        {
            bool done = false;
            // Each call adds another handler and never removes it; the compound assignment with
            // "or" keeps done true once either final status has been seen.
            menu.WebStatus_Changed += delegate { done |= menu.WebStatus == WEB_STATUS.Retrieved || menu.WebStatus == WEB_STATUS.Error; };
            menu.Retrieve();
            Ui.WaitFor(() => done);
        }

        [Fact]
        public void RetrievedMenuHasTheFeedsTitleCountAndArticles()
        {
            Ui.Run(delegate
            {
                RssMenu menu = Menu(new Uri("http://www.calritia.example/calritia.xml"));
                object sender = null;
                menu.WebStatus_Changed += delegate (object s, EventArgs e) { sender = s; };
                Retrieve(menu);

                Assert.Same(menu, sender);
                Assert.Equal(WEB_STATUS.Retrieved, menu.WebStatus);

                // With the count turned on, Text is the feed title followed by the unread count in
                // parentheses.
                Assert.Equal("Calritia News (" + menu.NumberUnreadArticles + ")", menu.Text);
                Assert.Equal(3, menu.NumberArticles);
                Assert.Contains(menu.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "Comments from the tray");
                Assert.Contains("FeedTray reads RSS, Atom and iCal feeds", menu.UnreadTitles);

                // Each refresh retrieves again; the menu follows its feed once, not once a call.
                int retrieved = 0;
                menu.WebStatus_Changed += delegate { retrieved += menu.WebStatus == WEB_STATUS.Retrieved ? 1 : 0; };
                Retrieve(menu);
                // Pumping 200 ms after the wait gives any second Retrieved status time to arrive,
                // so a duplicate would be counted.
                Ui.Pump(200);
                // This handler was added after the first retrieve, so it counts only the second
                // one.
                Assert.Equal(1, retrieved);
            });
        }

        [Fact]
        public void MenuOfAFeedThatCannotBeFetchedEndsInErrorWithNoArticles()
        {
            Ui.Run(delegate
            {
                // The local server does not serve this address, so the download ends in Error.
                RssMenu menu = Menu(new Uri("http://www.samples.example/no-such-feed.xml"));
                Retrieve(menu);

                Assert.Equal(WEB_STATUS.Error, menu.WebStatus);
                // With no feed title, the menu shows "No Title" and no count.
                Assert.Equal("No Title", menu.Text);
                Assert.Equal(0, menu.NumberArticles);
            });
        }

        [Fact]
        public void ReadingArticlesLowersTheCountInTheTitle()
        {
            Ui.Run(delegate
            {
                RssMenu menu = Menu(Ui.FeedFile(Ui.Rss("<title>Counted</title><item><title>One</title></item><item><title>Two</title></item>")));
                Retrieve(menu);
                Assert.Equal("Counted (3)", menu.Text);

                // Clicking the first drop-down entry under the article "One" marks that article
                // read, and the count drops from 3 to 2.
                ControlsTests.Item<ToolStripMenuItem>(menu.DropDownItems, "One").DropDownItems[0].PerformClick();
                Assert.Equal(2, menu.NumberUnreadArticles);
                Assert.Equal("Counted (2)", menu.Text);

                // The menu's first drop-down entry marks all articles read; at zero unread the
                // title loses its parentheses.
                menu.DropDownItems[0].PerformClick();
                Assert.Equal(0, menu.NumberUnreadArticles);
                Assert.Equal("Counted", menu.Text);
                // After all are read, the article's entry is no longer shown in bold.
                Assert.False(ControlsTests.Item<ToolStripMenuItem>(menu.DropDownItems, "Two").Font.Bold);
            });
        }

        [Fact]
        public void RemoveEntryAsksToRemoveTheMenu()
        {
            Ui.Run(delegate
            {
                RssMenu menu = Menu(Ui.FeedFile(Ui.Rss("<title>Removable</title>")));
                object removed = null;
                menu.RemoveMe_Click += delegate (object sender, EventArgs e) { removed = sender; };
                // There is no wait for the download; the Remove entry is expected to be there at
                // once.
                menu.Retrieve();

                // Last is used because the entry is looked up by its text, "Remove".
                menu.DropDownItems.Cast<ToolStripItem>().Last(i => i.Text == "Remove").PerformClick();
                Assert.Same(menu, removed);
            });
        }

        private static bool Blinks(FlashingNotificationIcon icon)
        {
            bool blank = false;
            // Samples the icon for 1.5 seconds; a blink is seen as at least one moment when Icon
            // is null.
            DateTime end = DateTime.Now.AddMilliseconds(1500);
            Ui.WaitFor(delegate
            {
                blank |= icon.Icon == null;
                return DateTime.Now > end;
            });
            return blank;
        }

        [Fact]
        public void IconBlinksOnlyInEnvironmentModeWithUnreadArticles()
        {
            Ui.Run(delegate
            {
                FlashingNotificationIcon icon = new FlashingNotificationIcon(new Container());
                icon.Icon = SystemIcons.Information;
                icon.FlashMode = FlashingNotificationIcon.FLASH_MODE.Environment;
                icon.FlashNumber = 3;
                Assert.True(Blinks(icon));

                icon.FlashNumber = 0;
                Assert.False(Blinks(icon));
                // When the icon does not blink, it keeps the very icon object it was given.
                Assert.Same(SystemIcons.Information, icon.Icon);

                icon.FlashNumber = 3;
                icon.FlashMode = FlashingNotificationIcon.FLASH_MODE.None;
                // An unread count alone does not cause blinking when FlashMode is None.
                Assert.False(Blinks(icon));
            });
        }
    }
}
