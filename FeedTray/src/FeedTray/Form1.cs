using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Calritia.RSS;
using Calritia.RSS.Controls;
using System.Reflection;

namespace FeedTray
{   
    public class Form1 : Form
    {
        #region " Windows Form Generated Code "

        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null ) components.Dispose();
            base.Dispose( disposing );
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.Timer RefreshTimer;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private CalritiaAdvertMenuItem calritiaAdvertMenuItem2;
        private CalritiaAdvertMenuItem calritiaAdvertMenuItem1;

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent() {
          this.components = new System.ComponentModel.Container();
          System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
          this.label1 = new System.Windows.Forms.Label();
          this.timer1 = new System.Windows.Forms.Timer(this.components);
          this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
          this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
          this.calritiaAdvertMenuItem2 = new Calritia.RSS.Controls.CalritiaAdvertMenuItem();
          this.calritiaAdvertMenuItem1 = new Calritia.RSS.Controls.CalritiaAdvertMenuItem();
          this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
          this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.copyFeedFromClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.addNewFeedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.versionNotificationMenuItem1 = new Calritia.RSS.Controls.VersionNotificationMenuItem();
          this.pmMenu = new Calritia.RSS.Controls.RssMenu();
          this.purchaseFeedTrayToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
          this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
          this.pictureBox1 = new System.Windows.Forms.PictureBox();
          this.label2 = new System.Windows.Forms.Label();
          this.RefreshTimer = new System.Windows.Forms.Timer(this.components);
          this.notifyIcon1 = new Calritia.RSS.Controls.FlashingNotificationIcon(this.components);
          this.contextMenuStrip1.SuspendLayout();
          ((System.ComponentModel.ISupportInitialize)(this.calritiaAdvertMenuItem2)).BeginInit();
          ((System.ComponentModel.ISupportInitialize)(this.calritiaAdvertMenuItem1)).BeginInit();
          ((System.ComponentModel.ISupportInitialize)(this.versionNotificationMenuItem1)).BeginInit();
          ((System.ComponentModel.ISupportInitialize)(this.pmMenu)).BeginInit();
          ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
          this.SuspendLayout();
          // 
          // label1
          // 
          this.label1.AutoSize = true;
          this.label1.BackColor = System.Drawing.Color.Transparent;
          this.label1.Font = new System.Drawing.Font("Nimbus Script", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
          this.label1.Location = new System.Drawing.Point(47, 376);
          this.label1.Name = "label1";
          this.label1.Size = new System.Drawing.Size(166, 23);
          this.label1.TabIndex = 0;
          this.label1.Text = "Fabrikam FeedTray";
          // 
          // timer1
          // 
          this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
          // 
          // contextMenuStrip1
          // 
          this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.calritiaAdvertMenuItem2,
            this.calritiaAdvertMenuItem1,
            this.toolStripMenuItem1,
            this.optionsToolStripMenuItem,
            this.refreshToolStripMenuItem,
            this.copyFeedFromClipboardToolStripMenuItem,
            this.addNewFeedToolStripMenuItem,
            this.versionNotificationMenuItem1,
            this.pmMenu,
            this.purchaseFeedTrayToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.toolStripMenuItem2,
            this.exitToolStripMenuItem});
          this.contextMenuStrip1.Name = "contextMenuStrip1";
          this.contextMenuStrip1.Size = new System.Drawing.Size(229, 286);
          this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
          // 
          // toolStripSeparator1
          // 
          this.toolStripSeparator1.Name = "toolStripSeparator1";
          this.toolStripSeparator1.Size = new System.Drawing.Size(225, 6);
          // 
          // calritiaAdvertMenuItem2
          // 
          this.calritiaAdvertMenuItem2.IsFixedItem = true;
          this.calritiaAdvertMenuItem2.Name = "calritiaAdvertMenuItem2";
          this.calritiaAdvertMenuItem2.Size = new System.Drawing.Size(228, 22);
          this.calritiaAdvertMenuItem2.Text = "FixedAdvert";
          // 
          // calritiaAdvertMenuItem1
          // 
          this.calritiaAdvertMenuItem1.IsFixedItem = false;
          this.calritiaAdvertMenuItem1.Name = "calritiaAdvertMenuItem1";
          this.calritiaAdvertMenuItem1.Size = new System.Drawing.Size(228, 22);
          this.calritiaAdvertMenuItem1.Text = "calritiaAdvertMenuItem1";
          // 
          // toolStripMenuItem1
          // 
          this.toolStripMenuItem1.Name = "toolStripMenuItem1";
          this.toolStripMenuItem1.Size = new System.Drawing.Size(225, 6);
          // 
          // optionsToolStripMenuItem
          // 
          this.optionsToolStripMenuItem.Image = global::FeedTray.Properties.Resources.properties;
          this.optionsToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
          this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
          this.optionsToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.optionsToolStripMenuItem.Text = "&Options";
          this.optionsToolStripMenuItem.Click += new System.EventHandler(this.optionsToolStripMenuItem_Click);
          // 
          // refreshToolStripMenuItem
          // 
          this.refreshToolStripMenuItem.Image = global::FeedTray.Properties.Resources.refresh;
          this.refreshToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
          this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
          this.refreshToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.refreshToolStripMenuItem.Text = "&Refresh";
          this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
          // 
          // copyFeedFromClipboardToolStripMenuItem
          // 
          this.copyFeedFromClipboardToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyFeedFromClipboardToolStripMenuItem.Image")));
          this.copyFeedFromClipboardToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
          this.copyFeedFromClipboardToolStripMenuItem.Name = "copyFeedFromClipboardToolStripMenuItem";
          this.copyFeedFromClipboardToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.copyFeedFromClipboardToolStripMenuItem.Text = "Copy Feed From Clipboard";
          this.copyFeedFromClipboardToolStripMenuItem.Click += new System.EventHandler(this.copyFeedFromClipboardToolStripMenuItem_Click);
          // 
          // addNewFeedToolStripMenuItem
          // 
          this.addNewFeedToolStripMenuItem.Name = "addNewFeedToolStripMenuItem";
          this.addNewFeedToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.addNewFeedToolStripMenuItem.Text = "Add new Feed...";
          this.addNewFeedToolStripMenuItem.Click += new System.EventHandler(this.addNewFeedToolStripMenuItem_Click);
          // 
          // versionNotificationMenuItem1
          // 
          this.versionNotificationMenuItem1.AppName = "FeedTray";
          this.versionNotificationMenuItem1.AutoCheck = true;
          this.versionNotificationMenuItem1.Name = "versionNotificationMenuItem1";
          this.versionNotificationMenuItem1.Size = new System.Drawing.Size(228, 22);
          this.versionNotificationMenuItem1.Text = "versionNotificationMenuItem1";
          this.versionNotificationMenuItem1.URL = new System.Uri("http://www.fabrikam.example/fabrikamVersions.xml", System.UriKind.Absolute);
          // 
          // pmMenu
          // 
          this.pmMenu.AutoLoad = false;
          this.pmMenu.Categorise = false;
          this.pmMenu.CompanyRegistrationEmail = "";
          this.pmMenu.Name = "pmMenu";
          this.pmMenu.ShowRemoveMe = false;
          this.pmMenu.ShowUnreadCountInTitle = true;
          this.pmMenu.Size = new System.Drawing.Size(228, 22);
          this.pmMenu.Text = "Checking for personal messages";
          this.pmMenu.URL = new System.Uri("http://www.fabrikam.example/personalMessage.php", System.UriKind.Absolute);
          // 
          // purchaseFeedTrayToolStripMenuItem
          // 
          this.purchaseFeedTrayToolStripMenuItem.Name = "purchaseFeedTrayToolStripMenuItem";
          this.purchaseFeedTrayToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.purchaseFeedTrayToolStripMenuItem.Text = "Purchase FeedTray";
          this.purchaseFeedTrayToolStripMenuItem.Click += new System.EventHandler(this.purchaseFeedTrayToolStripMenuItem_Click);
          // 
          // aboutToolStripMenuItem
          // 
          this.aboutToolStripMenuItem.Image = global::FeedTray.Properties.Resources.about;
          this.aboutToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
          this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
          this.aboutToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.aboutToolStripMenuItem.Text = "About";
          this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
          // 
          // toolStripMenuItem2
          // 
          this.toolStripMenuItem2.Name = "toolStripMenuItem2";
          this.toolStripMenuItem2.Size = new System.Drawing.Size(225, 6);
          // 
          // exitToolStripMenuItem
          // 
          this.exitToolStripMenuItem.Image = global::FeedTray.Properties.Resources.exit;
          this.exitToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
          this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
          this.exitToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
          this.exitToolStripMenuItem.Text = "E&xit";
          this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
          // 
          // pictureBox1
          // 
          this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
          this.pictureBox1.Location = new System.Drawing.Point(0, 0);
          this.pictureBox1.Name = "pictureBox1";
          this.pictureBox1.Size = new System.Drawing.Size(250, 392);
          this.pictureBox1.TabIndex = 1;
          this.pictureBox1.TabStop = false;
          // 
          // label2
          // 
          this.label2.BackColor = System.Drawing.Color.Transparent;
          this.label2.Dock = System.Windows.Forms.DockStyle.Bottom;
          this.label2.Location = new System.Drawing.Point(0, 405);
          this.label2.Name = "label2";
          this.label2.Size = new System.Drawing.Size(251, 13);
          this.label2.TabIndex = 2;
          this.label2.Text = "label2";
          this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
          // 
          // RefreshTimer
          // 
          this.RefreshTimer.Interval = 60000;
          this.RefreshTimer.Tick += new System.EventHandler(this.RefreshTimer_Tick);
          // 
          // notifyIcon1
          // 
          this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
          this.notifyIcon1.ContextMenu = null;
          this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
          this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
          this.notifyIcon1.Tag = null;
          this.notifyIcon1.Text = "Fabrikam FeedTray";
          // 
          // Form1
          // 
          this.BackColor = System.Drawing.Color.White;
          this.ClientSize = new System.Drawing.Size(251, 418);
          this.Controls.Add(this.label1);
          this.Controls.Add(this.label2);
          this.Controls.Add(this.pictureBox1);
          this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
          this.Name = "Form1";
          this.ShowInTaskbar = false;
          this.Load += new System.EventHandler(this.Form1_Load);
          this.contextMenuStrip1.ResumeLayout(false);
          ((System.ComponentModel.ISupportInitialize)(this.calritiaAdvertMenuItem2)).EndInit();
          ((System.ComponentModel.ISupportInitialize)(this.calritiaAdvertMenuItem1)).EndInit();
          ((System.ComponentModel.ISupportInitialize)(this.versionNotificationMenuItem1)).EndInit();
          ((System.ComponentModel.ISupportInitialize)(this.pmMenu)).EndInit();
          ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
          this.ResumeLayout(false);
          this.PerformLayout();
        }
        #endregion

        private System.ComponentModel.IContainer components = null;

        private RssNewsTicker _ticker = null;

        public Form1()
        {
            InitializeComponent();
        }

        private FlashingNotificationIcon notifyIcon1;
        private System.Windows.Forms.ToolStripMenuItem copyFeedFromClipboardToolStripMenuItem;
        private VersionNotificationMenuItem versionNotificationMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem purchaseFeedTrayToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem addNewFeedToolStripMenuItem;
        private RssMenu pmMenu;

        private void Form1_Load(object sender, EventArgs e)
        {
            timer1.Enabled = true;
            this.notifyIcon1.Visible = true;
            // label2 shows the running assembly's version on the form.
            this.label2.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.TopMost=true;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // timer1 fires once per enable. About re-enables it, so a tick can re-run the licence
            // check, LoadMenus and ApplySettings, then hide the form again.
            timer1.Enabled = false;

            ProductChecker.Email = FeedTray.Properties.Settings.Default.CustomerEmail;
            DateTime expiry = ProductChecker.ProductExpiry(ProductChecker.PRODUCT.FeedTray);
            // MaxValue hides adverts, purchase and personal messages. Any other expiry shows the
            // adverts and the purchase item. A future expiry then leaves only the fixed advert.
            if (expiry == DateTime.MaxValue)
            {
                calritiaAdvertMenuItem1.Visible = false;
                calritiaAdvertMenuItem2.Visible = false;
                purchaseFeedTrayToolStripMenuItem.Visible = false;
                pmMenu.Visible = false;
            }
            else
            {
                calritiaAdvertMenuItem1.Visible = true;
                calritiaAdvertMenuItem2.Visible = true;
                purchaseFeedTrayToolStripMenuItem.Visible = true;

                if (expiry > DateTime.Now)
                {
                    calritiaAdvertMenuItem1.Visible = false;
                    purchaseFeedTrayToolStripMenuItem.Visible = false;
                }
                // With MinValue the personal message menu gets no handler and its URL keeps no
                // email query.
                if (expiry != DateTime.MinValue)
                {
                    // A tick after About comes here again: the handler is taken off before it is
                    // added, and the query replaces the one an earlier tick set.
                    pmMenu.WebStatus_Changed -= new EventHandler(pmMenu_WebStatus_Changed);
                    pmMenu.WebStatus_Changed += new EventHandler(pmMenu_WebStatus_Changed);
                    pmMenu.URL = new Uri(pmMenu.URL.GetLeftPart(UriPartial.Path) + "?" + "email=" + Uri.EscapeDataString(FeedTray.Properties.Settings.Default.CustomerEmail));
                }
            }
            LoadMenus();
            ApplySettings();
            this.Hide();
        }

        private void pmMenu_WebStatus_Changed(object sender, EventArgs e)
        {
            // make sure you invoke the control
            if (this.InvokeRequired == true)
            {
                this.Invoke(new EventHandler(pmMenu_WebStatus_Changed), sender, e);
                return;
            }           
            try
            {
                // The menu shows only for a real title with at least one article after an update.
                // An exception leaves the previous visibility.
                this.pmMenu.Visible = this.pmMenu.Text != "No Title" && this.pmMenu.WebStatus ==
                    WEB_STATUS.Retrieved && this.pmMenu.NumberArticles > 0;
            }
            catch (Exception)
            {
            }
        }

        private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Close();
            Application.Exit();
        }

        private void refreshToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            RefreshData();
        }

        private void optionsToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            // The dialog result is ignored; settings are reapplied however the dialog closes.
            FeedTrayOptionsForm fto = new FeedTrayOptionsForm();
            fto.ShowDialog();
            fto.Dispose();
            fto = null;
            ApplySettings();
        }

        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Work out what the clipboard is, and if it is a valid URL
            this.copyFeedFromClipboardToolStripMenuItem.Enabled = IsClipboardTextOK;
            if (!this.IsClipboardTextOK)
                this.copyFeedFromClipboardToolStripMenuItem.ToolTipText = "";
            else
                this.copyFeedFromClipboardToolStripMenuItem.ToolTipText = Clipboard.GetText();
        }

        private void aboutToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Show();
            // About shows the form for 5 seconds; the next timer1 tick hides it.
            timer1.Interval = 5000;
            timer1.Enabled = true;
        }

        private void menu_RemoveMe_Click(object sender, EventArgs e)
        {
            // RemoveMe_Click may arrive off the UI thread, and the menu strip must be changed on
            // it.
            if (this.InvokeRequired == true)
            {
                this.Invoke(new EventHandler(menu_RemoveMe_Click), sender, e);
                return;
            }
            RssMenu menu = (RssMenu)sender;

            // Remove from config: every entry that names the menu's feed, wherever it stands and
            // however its address is written
            List<string> urls = new List<string>(FeedTray.Properties.Settings.Default.URLs.Split(','));
            urls.RemoveAll(delegate (string url) { return new Uri(url) == menu.URL; });
            FeedTray.Properties.Settings.Default.URLs = string.Join(",", urls.ToArray());
            FeedTray.Properties.Settings.Default.Save();

            contextMenuStrip1.Items.Remove(menu);
            // The tooltip is recounted so the removed feed's unread articles drop out.
            CalculateToolTip();
        }
        private void copyFeedFromClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Add the feed to the list of newsfeeds in FeedSettings (permenantly)
            INewsFeed newsfeed = NewsFeeds.AddFeed(new Uri(Clipboard.GetText()));
            // The leading comma keeps the setting in the comma-separated form that LoadMenus
            // and menu_RemoveMe_Click split.
            FeedTray.Properties.Settings.Default.URLs += "," + newsfeed.URL;
            FeedTray.Properties.Settings.Default.Save();
            // update the menus
            LoadMenus();
        }

        private void addNewFeedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UrlForm form = new UrlForm();
            if (form.ShowDialog() == DialogResult.OK)
            {
                INewsFeed newsfeed = NewsFeeds.AddFeed(new Uri(form.Value.ToString()));
                FeedTray.Properties.Settings.Default.URLs += "," + form.Value.ToString();
                FeedTray.Properties.Settings.Default.Save();
                // update the menus
                LoadMenus();
            }
        }

        private void menu_WebStatus_Changed(object sender, EventArgs e)
        {
            // make sure you invoke the control
            if (this.InvokeRequired == true)
            {
                this.Invoke(new EventHandler(menu_WebStatus_Changed), sender, e);
                return;
            }           
            RssMenu menu = (RssMenu)sender;
            if (menu.WebStatus == WEB_STATUS.Retrieved)
            {
                // Only user or RSS registration results recompute the tooltip. Every other result
                // is ignored.
                switch ((int)menu.RegistrationStatus)
                {
                    case (int)RSSResult.OK_User_Registered:
                    case (int)RSSResult.OK_RSS_Registered:
                        CalculateToolTip();
                        break;
                    case (int)RSSResult.Success:
                    case (int)RSSResult.OK_Visitor_Registered:
                        break;
                    case (int)RSSResult.Invalid_User:
                    case (int)RSSResult.Invalid_RSS:
                    case (int)RSSResult.OK_With_Warning_User:
                    case (int)RSSResult.OK_With_Warning_RSS:
                    case (int)RSSResult.Error_User_00:
                    case (int)RSSResult.Error_RSS_00:
                        break;
                    default:
                        break;
                }
            }           
        }

        private void purchaseFeedTrayToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("http://www.fabrikam.example/purchase.html");
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // A tick while the menu is open does nothing, so that refresh waits a full interval.
            if (!contextMenuStrip1.Visible) // if it isn't shown
                RefreshData();
        }

        private void LoadMenus()
        {
            // Create a urlstring to search for anything that isn't currently set (useful for restoring the defaults)
            if (FeedTray.Properties.Settings.Default.URLs == "")
            {
                string urlstring = "";
                foreach (string url in NewsFeeds.URLs)
                {
                    urlstring += url + ",";
                }
                FeedTray.Properties.Settings.Default.URLs = urlstring.Substring(0, urlstring.Length - 1);
                FeedTray.Properties.Settings.Default.Save();
            }

            string[] urls = FeedTray.Properties.Settings.Default.URLs.Split(',');


            // Check if the menus aren't already loaded into the menu, and if not load it
            for (int i=0;i < urls.Length;i++)
            {
                bool ismatch = false;
                foreach (ToolStripItem item in this.contextMenuStrip1.Items)
                {
                    if (item is RssMenu)
                    {
                        // Feeds are matched by Uri equality rather than string text, so a feed
                        // gets no second menu.
                        if (((RssMenu)item).URL == new Uri(urls[i]))
                        {
                            ismatch = true;
                        }
                    }
                }
                if (!ismatch)
                {
                    RssMenu menu = new RssMenu();
                    menu.ShowRemoveMe = true;
                    menu.RemoveMe_Click += new EventHandler(menu_RemoveMe_Click);
                    menu.WebStatus_Changed += new System.EventHandler(this.menu_WebStatus_Changed);
                    // A title change goes through the same handler as a status change.
                    menu.TextChanged += new System.EventHandler(this.menu_WebStatus_Changed);

                    menu.URL = new Uri(urls[i]);
                    menu.CompanyRegistrationEmail = FeedTray.Properties.Settings.Default.CustomerEmail;
                    // Each new feed is inserted at index 0, above the fixed items, so the last URL
                    // in the setting ends up first in the menu; for "a,b" the menu reads b, a.
                    contextMenuStrip1.Items.Insert(0, menu);
                }
            }
            RefreshData();
        }

        private void RefreshData()
        {
            foreach (ToolStripItem item in contextMenuStrip1.Items)
            {
                if (item is RssMenu)
                {
                    RssMenu menu = (RssMenu)item;
                    menu.Retrieve();
                }
            }
            versionNotificationMenuItem1.Check();
            calritiaAdvertMenuItem1.EndInit();
            calritiaAdvertMenuItem2.EndInit();
        }

        private void ApplySettings()
        {
            // Load config for image size

            try
            {
                int imagesize = FeedTray.Properties.Settings.Default.ImageSize;
                contextMenuStrip1.ImageScalingSize = new Size(imagesize,imagesize);
            }
            catch (Exception)
            {
            }

            // Load config for refresh rate
            try
            {
                if (FeedTray.Properties.Settings.Default.RefreshTime > 0 )
                {
                    // RefreshTime is in minutes, so 5 gives 300000 ms. Zero or less stops periodic
                    // refresh.
                    RefreshTimer.Interval = 60000  * FeedTray.Properties.Settings.Default.RefreshTime;
                    RefreshTimer.Enabled = true;
                }
                else
                {
                    RefreshTimer.Enabled = false;
                }
            }
            catch (Exception)
            {
            }

            // Load config for specific customer menus
            foreach (ToolStripItem item in contextMenuStrip1.Items)
            {
                if (item is RssMenu)
                {
                    try
                    {
                        ((RssMenu)item).CompanyRegistrationEmail = FeedTray.Properties.Settings.Default.CustomerEmail;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Load config for updates to new content
            try
            {
                // Only Flash mode makes the icon flash. Every other mode sets None.
                notifyIcon1.FlashMode = FeedTray.Properties.Settings.Default.NotificationMode ==
                    (int)FeedTrayNotificationMode.Flash ? FlashingNotificationIcon.FLASH_MODE.Environment :
                    FlashingNotificationIcon.FLASH_MODE.None;

            }
            catch (Exception)
            {
            }
            try
            {
                // The ticker is closed on every settings change, so leaving Ticker mode removes it
                // and staying in it rebuilds it.
                if (_ticker != null)
                {
                    _ticker.Close();
                    _ticker = null;
                }
                if (FeedTray.Properties.Settings.Default.NotificationMode == (int)FeedTrayNotificationMode.Ticker)
                {
                    _ticker = new RssNewsTicker();
                    string[] urls = FeedTray.Properties.Settings.Default.URLs.Split(',');
                    _ticker.Show();
                    _ticker.ShowUnread(urls);
                }
            }
            catch (Exception)
            {
            }

        }

        private bool IsClipboardTextOK
        {
            get
            {
                if (Clipboard.ContainsText())
                {
                    string content = Clipboard.GetText();
                    // Only a well-formed absolute URI counts; relative paths and plain words
                    // disable the clipboard item.
                    if (Uri.IsWellFormedUriString(content, UriKind.Absolute))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private delegate void BlankHandler();

        private void CalculateToolTip()
        {
            if (this.InvokeRequired == true)
            {
                // Invoke blocks until the call has run again on the UI thread. Here it does not
                // return early, so the else branch carries the work.
                this.Invoke(new BlankHandler(CalculateToolTip));
            }
            else
            {
                string numericalText = "";
                string stringText = "";
                int sum = 0;
                foreach (ToolStripItem item in contextMenuStrip1.Items)
                {
                    if (item is RssMenu)
                    {
                        RssMenu menu = (RssMenu)item;
                        // Only updated feeds with unread articles and a non-empty title count
                        // towards the tooltip, the balloon and FlashNumber.
                        bool bIsGoodMenu = menu.WebStatus == WEB_STATUS.Retrieved && 
                            menu.NumberUnreadArticles > 0 && menu.Text != "";
                        if (bIsGoodMenu)
                        {
                            // "Science Daily" with 4 unread gives the line "Sci 4". Titles shorter
                            // than 3 characters are used whole.
                            string shortTitle = menu.Text.Length > 3 ? menu.Text.Substring(0, 3) : menu.Text;
                            numericalText += shortTitle + " " + menu.NumberUnreadArticles + "\r\n";
                            sum += menu.NumberUnreadArticles;
                            stringText += menu.Text + "\n";
                            // This relies on the numeric order of FeedTrayNotificationMode. Modes
                            // valued above Flash also list unread article titles.
                            if (FeedTray.Properties.Settings.Default.NotificationMode >
                                (int)FeedTrayNotificationMode.Flash)
                            {
                                foreach (string title in menu.UnreadTitles)
                                {
                                    // Article titles are cut to their first 10 characters.
                                    string shortArticle = title.Length > 10 ? title.Substring(0, 10) : title;
                                    stringText += " " + shortArticle + "\n";
                                }
                            }
                        }
                    }
                }
                // if nothing found - use default text
                if (numericalText == "")
                {
                    // When no feed qualifies, sum stays 0 and this fixed text is shown instead.
                    numericalText = "Fabrikam FeedTray\r\nAll Articles have been read";
                }
                notifyIcon1.Text = numericalText;
                notifyIcon1.FlashNumber = sum;
                switch ((FeedTrayNotificationMode)FeedTray.Properties.Settings.Default.NotificationMode)
                {
                    case (FeedTrayNotificationMode.None):
                    case (FeedTrayNotificationMode.Flash):
                        break;
                    case (FeedTrayNotificationMode.Popup):
                        if (stringText != "")
                        {
                            // The balloon shows for 2000 ms, only in Popup mode and only when some
                            // feed contributed text.
                            notifyIcon1.ShowBalloonTip(2000, "New Articles", stringText, ToolTipIcon.Info);
                        }
                        break;
                    case (FeedTrayNotificationMode.Ticker):
                        break;
                    default:
                        break;
                }
            }
        }
    } // Close Form1
}
