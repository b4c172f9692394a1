/*
 * Runs FeedTray's main form end to end. Start writes and saves the settings the form starts from,
 * shows the form and waits until it hides itself. Tests then click its named menu entries and
 * answer its dialogs through the Ui helpers. Private controls are reached by field name, and each
 * feed address has its own RssMenu on the context menu strip. Retrievals, version checks and the
 * about timer finish asynchronously, so tests wait on WebStatus or visibility before checking the
 * settings, menus and notification icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Calritia.RSS;
using Calritia.RSS.Controls;
using FeedTray.Properties;
using Xunit;

namespace FeedTray.Tests
{
    /// <summary>
    /// FeedTray's form, created and shown as Program does, used through its menu and timers.
    /// </summary>
    public class Form1Tests
    {
        /// <summary>
        /// Used as the single configured feed in most tests; more addresses are appended to it with
        /// commas in Settings.Default.URLs.
        /// </summary>
        private const string Calritia = "http://www.calritia.example/calritia.xml";

        /// <summary>
        /// Settings are saved before the form exists so that it starts from them. RefreshTime is in
        /// minutes, as the 5 * 60000 ms Interval check below shows.
        /// </summary>
        private static Form1 Start(string urls, string email, FeedTrayNotificationMode mode)
        {
            Settings.Default.URLs = urls;
            Settings.Default.CustomerEmail = email;
            Settings.Default.NotificationMode = (int)mode;
            Settings.Default.RefreshTime = 30;
            Settings.Default.ImageSize = 16;
            Settings.Default.Save();
            Form1 form = new Form1();
            form.Show();
            // Once shown, the form hides itself; waiting for that means its start-up has run.
            Ui.WaitFor(() => !form.Visible);
            return form;
        }

        private static ContextMenuStrip Strip(Form1 form)
        {
            return Ui.Field<ContextMenuStrip>(form, "contextMenuStrip1");
        }

        private static List<RssMenu> Menus(Form1 form)
        {
            return Strip(form).Items.OfType<RssMenu>().ToList();
        }

        private static ToolStripItem Item(Form1 form, string name)
        {
            return Ui.Field<ToolStripItem>(form, name);
        }

        /// <summary>
        /// Error counts as finished too, since some tests use addresses that cannot be retrieved.
        /// </summary>
        private static bool Finished(RssMenu menu)
        {
            return menu.WebStatus == WEB_STATUS.Retrieved || menu.WebStatus == WEB_STATUS.Error;
        }

        [Fact]
        public void FirstStartIsUnlicensedAndRetrievesTheLibrarysFeedList()
        {
            Ui.Run(delegate
            {
                // Read before the form starts; with empty settings the form is expected to store
                // exactly this list.
                string library = string.Join(",", NewsFeeds.URLs);
                Form1 form = Start("", "", FeedTrayNotificationMode.Flash);

                // label2 shows the version of the FeedTray assembly.
                Assert.Equal(typeof(Form1).Assembly.GetName().Version.ToString(), Ui.Field<Label>(form, "label2").Text);
                Assert.True(Item(form, "calritiaAdvertMenuItem1").Available);
                Assert.True(Item(form, "calritiaAdvertMenuItem2").Available);
                Assert.True(Item(form, "purchaseFeedTrayToolStripMenuItem").Available);
                Assert.Equal(library, Settings.Default.URLs);
                // Every library address has a menu, and each has at least begun retrieving.
                foreach (string url in library.Split(','))
                    Assert.NotEqual(WEB_STATUS.NotRetrieved, Menus(form).Single(m => m.URL == new Uri(url)).WebStatus);
                // Flash notification mode maps to the Environment flash mode of the icon.
                Assert.Equal(FlashingNotificationIcon.FLASH_MODE.Environment, Ui.Field<FlashingNotificationIcon>(form, "notifyIcon1").FlashMode);
                Assert.False(form.Visible);
            });
        }

        [Fact]
        public void AddNewFeedTakesOnlyAnAbsoluteAddress()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia, "", FeedTrayNotificationMode.Flash);
                string added = "http://www.samples.example/atom.xml?added=dialog";
                bool refused = false;
                // The OK button stays disabled while the text is not an absolute address; the
                // handler records that, then enters a valid address.
                Ui.Answer<UrlForm>(delegate (UrlForm dialog)
                {
                    Ui.Field<TextBox>(dialog, "url").Text = "not an address";
                    refused = !Ui.Field<Button>(dialog, "ok").Enabled;
                    Ui.Field<TextBox>(dialog, "url").Text = added;
                    Ui.Field<Button>(dialog, "ok").PerformClick();
                });
                Item(form, "addNewFeedToolStripMenuItem").PerformClick();

                Assert.True(refused);
                // The new address is appended after a comma and also registered with NewsFeeds.
                Assert.Equal(Calritia + "," + added, Settings.Default.URLs);
                Assert.Contains(added, NewsFeeds.URLs);
                Assert.Single(Menus(form), m => m.URL == new Uri(added));
            });
        }

        [Fact]
        public void CopyFeedFromClipboardIsEnabledOnlyForAnAbsoluteAddress()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia, "", FeedTrayNotificationMode.Flash);
                ToolStripItem copy = Item(form, "copyFeedFromClipboardToolStripMenuItem");
                string added = "http://www.samples.example/atom.xml?added=clipboard";

                // The entry's state is set when the strip opens, so the strip is opened and closed
                // after each clipboard change.
                Clipboard.SetText("not an address");
                Strip(form).Show(0, 0);
                Strip(form).Close();
                Assert.False(copy.Enabled);

                Clipboard.SetText(added);
                Strip(form).Show(0, 0);
                Strip(form).Close();
                Assert.True(copy.Enabled);
                // The tooltip shows the address that a click would add.
                Assert.Equal(added, copy.ToolTipText);
                copy.PerformClick();

                Assert.Equal(Calritia + "," + added, Settings.Default.URLs);
                Assert.Single(Menus(form), m => m.URL == new Uri(added));
            });
        }

        [Fact]
        public void RemoveEntryDropsTheFeedFromTheSettingsAndTheMenu()
        {
            Ui.Run(delegate
            {
                string removed = "http://www.samples.example/atom.xml?added=removed";
                Form1 form = Start(Calritia + "," + removed, "", FeedTrayNotificationMode.Flash);
                RssMenu menu = Menus(form).Single(m => m.URL == new Uri(removed));

                ControlsTests.Item<ToolStripItem>(menu.DropDownItems, "Remove").PerformClick();

                Assert.Equal(Calritia, Settings.Default.URLs);
                Assert.DoesNotContain(menu, Menus(form));

                // The first entry has no comma before it.
                ControlsTests.Item<ToolStripItem>(Menus(form).Single(m => m.URL == new Uri(Calritia)).DropDownItems, "Remove").PerformClick();
                // Removing the last address leaves an empty string, with no stray comma.
                Assert.Equal("", Settings.Default.URLs);
            });
        }

        [Fact]
        public void OptionsAreSavedAndAppliedOnOkAndLeftOnCancel()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia, "", FeedTrayNotificationMode.Flash);
                Ui.Answer<FeedTrayOptionsForm>(delegate (FeedTrayOptionsForm dialog)
                {
                    // Layout check: every label ends to the left of the refresh-time field.
                    Assert.True(dialog.Controls.OfType<Label>().Max(l => l.Right) < Ui.Field<NumericUpDown>(dialog, "refreshTime").Left);
                    Ui.Field<TextBox>(dialog, "customerEmail").Text = "options@samples.example";
                    Ui.Field<NumericUpDown>(dialog, "refreshTime").Value = 5;
                    Ui.Field<NumericUpDown>(dialog, "imageSize").Value = 24;
                    Ui.Field<ComboBox>(dialog, "notificationMode").SelectedIndex = (int)FeedTrayNotificationMode.Ticker;
                    Ui.Field<Button>(dialog, "ok").PerformClick();
                });
                Item(form, "optionsToolStripMenuItem").PerformClick();

                // Reload rereads the stored values, so the asserts prove that OK saved them and
                // did not only change them in memory.
                Settings.Default.Reload();
                Assert.Equal("options@samples.example", Settings.Default.CustomerEmail);
                Assert.Equal(5, Settings.Default.RefreshTime);
                Assert.Equal(24, Settings.Default.ImageSize);
                Assert.Equal((int)FeedTrayNotificationMode.Ticker, Settings.Default.NotificationMode);
                Timer refresh = Ui.Field<Timer>(form, "RefreshTimer");
                Assert.True(refresh.Enabled);
                // Five minutes becomes 300000 ms, and the timer stays running.
                Assert.Equal(5 * 60000, refresh.Interval);
                Assert.Equal(new Size(24, 24), Strip(form).ImageScalingSize);
                Assert.All(Menus(form), m => Assert.Equal("options@samples.example", m.CompanyRegistrationEmail));
                // Ticker mode turns off icon flashing and shows the ticker window instead.
                Assert.Equal(FlashingNotificationIcon.FLASH_MODE.None, Ui.Field<FlashingNotificationIcon>(form, "notifyIcon1").FlashMode);
                RssNewsTicker ticker = Ui.Field<RssNewsTicker>(form, "_ticker");
                Assert.True(ticker.Visible);

                Ui.Answer<FeedTrayOptionsForm>(delegate (FeedTrayOptionsForm dialog)
                {
                    Ui.Field<TextBox>(dialog, "customerEmail").Text = "cancelled@samples.example";
                    Ui.Field<Button>(dialog, "cancel").PerformClick();
                });
                Item(form, "optionsToolStripMenuItem").PerformClick();
                // Cancel leaves the saved email as OK stored it.
                Assert.Equal("options@samples.example", Settings.Default.CustomerEmail);
                // The ticker is a window of its own, so it is closed here.
                Ui.Field<RssNewsTicker>(form, "_ticker").Close();
            });
        }

        [Fact]
        public void RefreshRetrievesEveryFeedAgainAndChecksTheVersion()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia + ",http://www.samples.example/atom.xml", "", FeedTrayNotificationMode.Flash);
                List<RssMenu> menus = Menus(form);
                // Initial retrievals finish first, so any Retrieving state counted later comes
                // from the Refresh click.
                Ui.WaitFor(() => menus.All(Finished));
                // A set, so a menu that reports Retrieving more than once is counted once.
                HashSet<RssMenu> retrieving = new HashSet<RssMenu>();
                foreach (RssMenu menu in menus)
                    menu.WebStatus_Changed += delegate (object sender, EventArgs e)
                    {
                        if (((RssMenu)sender).WebStatus == WEB_STATUS.Retrieving)
                            retrieving.Add((RssMenu)sender);
                    };
                bool versionChecked = false;
                // Refresh also runs the version check for this address; VersionChecker.Get hands
                // back the checker the form uses.
                VersionChecker.Get(new Uri("http://www.fabrikam.example/fabrikamVersions.xml")).Version_Checked += delegate { versionChecked = true; };

                Item(form, "refreshToolStripMenuItem").PerformClick();

                Ui.WaitFor(() => versionChecked && retrieving.Count == menus.Count && menus.All(Finished));
            });
        }

        [Fact]
        public void WithAnEmailTheIconListsTheUnreadFeedsAndPopsUpTheirTitles()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia + ",http://www.samples.example/missing.xml", "tray@samples.example", FeedTrayNotificationMode.Popup);
                List<RssMenu> menus = Menus(form);
                // With an email set, both menus end as NotRegistered; Finished also covers the
                // error of the missing feed.
                Ui.WaitFor(() => menus.All(m => Finished(m) && m.RegistrationStatus == REGISTRATION_STATUS.NotRegistered));
                FlashingNotificationIcon icon = Ui.Field<FlashingNotificationIcon>(form, "notifyIcon1");

                Item(form, "refreshToolStripMenuItem").PerformClick();
                RssMenu calritia = menus.Single(m => m.URL == new Uri(Calritia));
                // The icon text holds a line with "Cal " and that feed's unread count.
                Ui.WaitFor(() => menus.All(Finished) && icon.Text.Contains("Cal " + calritia.NumberUnreadArticles + "\r\n"));

                // FlashNumber sums the unread counts of retrieved feeds only, so the missing feed
                // adds nothing.
                Assert.Equal(menus.Where(m => m.WebStatus == WEB_STATUS.Retrieved).Sum(m => m.NumberUnreadArticles), icon.FlashNumber);
                Assert.DoesNotContain("No ", icon.Text);
                NotifyIcon tray = Ui.Field<NotifyIcon>(icon, "notifyIcon");
                Assert.Equal("New Articles", tray.BalloonTipTitle);
                // The balloon lists each feed's menu text, followed by the lines shown here.
                Assert.Contains(calritia.Text + "\n FeedTray r\n", tray.BalloonTipText);
            });
        }

        [Fact]
        public void PersonalMessagesAreShownOnlyOnceTheirFeedHasATitleAndArticles()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia, "", FeedTrayNotificationMode.Flash);
                RssMenu messages = Ui.Field<RssMenu>(form, "pmMenu");
                Ui.WaitFor(() => Finished(messages));
                List<bool> shown = new List<bool>();
                // Records whether the menu is available at each status change.
                messages.WebStatus_Changed += delegate { shown.Add(messages.Available); };

                Item(form, "refreshToolStripMenuItem").PerformClick();
                Ui.WaitFor(() => shown.Count > 0 && messages.WebStatus == WEB_STATUS.Retrieved);

                // Hidden while the feed is still retrieving, shown once it has a title and
                // articles.
                Assert.False(shown.First());
                Assert.True(shown.Last());
                // Substring throws if the text is shorter than 17 characters, which also fails the
                // test.
                Assert.Equal("Personal Messages", messages.Text.Substring(0, 17));
            });
        }

        [Fact]
        public void AboutShowsTheFormForFiveSecondsAndExitClosesIt()
        {
            Ui.Run(delegate
            {
                Form1 form = Start(Calritia, "tray+about@samples.example", FeedTrayNotificationMode.Flash);
                RssMenu messages = Ui.Field<RssMenu>(form, "pmMenu");
                Uri asked = messages.URL;
                DateTime shown = DateTime.Now;
                Item(form, "aboutToolStripMenuItem").PerformClick();
                Assert.True(form.Visible);
                Ui.WaitFor(() => !form.Visible);
                // The form stays visible at least five seconds before it hides again.
                Assert.True(DateTime.Now - shown >= TimeSpan.FromSeconds(5));
                // The hidden form's tick asks for the personal messages of the same address again.
                Assert.Equal(asked, messages.URL);
                // The email is URL-encoded in the query, with + as %2B and @ as %40.
                Assert.Equal("?email=tray%2Babout%40samples.example", messages.URL.Query);

                Item(form, "exitToolStripMenuItem").PerformClick();
                // Exit disposes the form as well as closing the menu.
                Assert.True(form.IsDisposed);
                // Under Mono an icon that is still shown when it is disposed keeps the program from ending.
                Assert.False(Ui.Field<NotifyIcon>(Ui.Field<FlashingNotificationIcon>(form, "notifyIcon1"), "notifyIcon").Visible);
            });
        }
    }
}
