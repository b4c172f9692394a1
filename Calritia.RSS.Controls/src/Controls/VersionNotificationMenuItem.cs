/*
 * Shows, inside a menu, whether a newer version of the running program is published, and lets the
 * user download and run it. Setting URL attaches the item to a VersionChecker. Both the checker's
 * Version_Checked event and the parent menu opening call ShowData, which sets the item's text and
 * icon from the checker's status and the entry assembly's version. Each time the item's own
 * drop-down opens, it is rebuilt with an Update Now entry and feature lines when an update exists,
 * and clicking any of them starts an async download whose completion runs the file or asks first.
 * UI changes are marshalled onto the owner's thread with Invoke.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Calritia.RSS;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Menu Item that checks for new versions from the website
    /// </summary>
    public sealed class VersionNotificationMenuItem : ToolStripMenuItem, ISupportInitialize
    {
        /// <summary>
        /// Cached checker which Uri this gets updated from
        /// </summary>
        private VersionChecker _checker;
        /// <summary>
        /// Cached string so that we can invoke against the app name without trying to read it cross threads
        /// </summary>
        private string _appName;
        /// <summary>
        /// When true, EndInit starts a check as soon as initialisation finishes; otherwise a check
        /// happens only through an explicit call to Check().
        /// </summary>
        private bool _autoCheck = true;
        /// <summary>
        /// True if we have already clicked on the item, and have to use it
        /// </summary>
        private bool _beenClicked = false;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public VersionNotificationMenuItem()
            : base()
        {
            // Hooks DropDownOpening so the sub-items are rebuilt every time this item is expanded.
            InitializeComponent();
        }

        /// <summary>
        /// Gets/Sets the URL from for the version file
        /// </summary>
        [Category("Calritia")]
        public Uri URL
        {
            get
            {
                if (_checker == null)
                {
                    return null;
                }
                return _checker.URL;
            }
            set
            {
                // Unsubscribing from the old checker first stops it from updating this item after
                // the URL changes or is cleared; Dispose relies on this by setting URL to null.
                if (_checker != null)
                {
                    _checker.Version_Checked -= new EventHandler(_checker_Version_Checked);
                }
                if (value != null)
                {
                    _checker = VersionChecker.Get(value);
                    _checker.Version_Checked += new EventHandler(_checker_Version_Checked);
                }
                else
                {
                    _checker = null;
                }
            }
        }

        /// <summary>
        /// Gets/Sets the name of the application 
        /// </summary>
        /// <remarks>leaving blank will use the current application name</remarks>
        [Category("Calritia")]
        public string AppName
        {
            get { return _appName; }
            set { _appName = value; }
        }

        /// <summary>
        /// Gets/Sets if the class should automatically check for updates [Default: true]
        /// </summary>
        [Category("Calritia")]
        public bool AutoCheck
        {
            get { return _autoCheck; }
            set { _autoCheck = value; }
        }

        /// <summary>
        /// Force this menu to check the Uri for versioning info
        /// </summary>
        public void Check()
        {
            // Without a checker there is nothing to query, so the call throws rather than silently
            // doing nothing.
            if (_checker == null)
            {
                throw new ApplicationException("Cannot check for version until the URL is set");
            }
            _checker.Check();
        }

        #region ISupportInitialize Members
        /// <summary>
        /// Initalization start
        /// </summary>
        public void BeginInit()
        {
        }
        /// <summary>
        /// Initialization end
        /// </summary>
        public void EndInit()
        {
            // At design time no owner events are hooked and no network check runs.
            if (!DesignMode)
            {
                // Refreshing on the parent's DropDownOpened keeps the status text current whenever
                // the containing menu is shown; the owner item must be a ToolStripMenuItem for the
                // cast to succeed.
                if (OwnerItem != null)
                {
                    ((ToolStripMenuItem)OwnerItem).DropDownOpened += new EventHandler(Parent_DropDownOpened);
                }
                if (_autoCheck && _checker != null)
                {
                    _checker.Check();
                }
            }
        }
        #endregion
        
        #region Private/delegated methods
        /// <summary>
        /// Shows data in the drop down menu item
        /// </summary>
        private void ShowData()
        {
            // ShowData is reached from the checker's event, which may arrive on another thread, so
            // it re-enters itself on the owner's thread through Invoke before touching Text or
            // Image.
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new CheckHandler(ShowData));
            }
            else
            {
                // Any status ordered before Retrieved counts as still in progress; Error is tested
                // next, and every other status means version data is present.
                if (_checker.WebStatus < WEB_STATUS.Retrieved)
                {
                    SetText("Checking for new version");
                    SetImage(Properties.Resources.status_Retrieving);
                }
                else if (_checker.WebStatus == WEB_STATUS.Error)
                {
                    SetText("Version information unavailable");
                    SetImage(Properties.Resources.exit);
                }
                else
                {
                    // The checker's indexer is keyed by _appName, and an empty result is shown the
                    // same way as an error.
                    VersionInfo v = _checker[_appName];
                    if (v.IsEmpty())
                    {
                        SetText("Version information unavailable");
                        SetImage(Properties.Resources.exit);
                    }
                    else if (v.LatestVersion > System.Reflection.Assembly.GetEntryAssembly().GetName().Version)
                    {
                        SetText(v.AppName + " has been updated to " + v.LatestVersion.ToString());
                        SetImage(Properties.Resources.exclamation);
                    }
                    else
                    {
                        SetText("This program is up to date");
                        SetImage(Properties.Resources.tick);
                    }
                }
            }
        }

        /// <summary>
        /// Append text to the menu item text
        /// </summary>
        /// <param name="text">Text to append</param>
        private void AppendText(string text)
        {
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new TextHandler(AppendText), text);
            }
            else
            {
                try
                {
                    this.Text += "\r\n" + text;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The delegate method for setting the text
        /// </summary>
        /// <param name="text">Text to set</param>
        private void SetText(string text)
        {
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new TextHandler(SetText), text);
            }
            else
            {
                try
                {
                    // Skipping an unchanged value avoids reassigning Text when ShowData runs again
                    // with the same state; exceptions while setting it are swallowed so a status
                    // update cannot throw into the caller.
                    if (this.Text != text)
                    {
                        this.Text = text;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The delegate method for setting the image
        /// </summary>
        /// <param name="image">The image to set</param>
        private void SetImage(System.Drawing.Image image)
        {
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new ImageHandler(SetImage), image);
            }
            else if (Image != image)
            {
                try
                {
                    Image = image;
                    // Magenta pixels in the resource icons are treated as transparent when the
                    // image is drawn.
                    ImageTransparentColor = System.Drawing.Color.Magenta;
                }
                catch (Exception) { }
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            try
            {
                // A finalizer (disposing false) must not wait for the menu's thread, which may
                // have ended.
                if (disposing && Owner != null && Owner.InvokeRequired)
                {
                    // Dispose re-runs itself on the owner's thread, so the unsubscription and the
                    // base disposal happen on the thread that owns the menu.
                    Owner.Invoke(new BoolHandler(Dispose), disposing);
                }
                else
                {
                    // Clearing URL detaches the Version_Checked handler, so the checker no longer
                    // calls into a disposed item.
                    URL = null;
                    base.Dispose(disposing);
                }
            }
            catch (Exception) { }
        }

        private void InitializeComponent()
        {
            this.DropDownOpening += new System.EventHandler(this.VersionNotificationMenuItem_DropDownOpening);
        }

        private void _checker_Version_Checked(object sender, EventArgs e)
        {
            if (!DesignMode)
            {
                ShowData();
            }
        }
        private void Update_Click(object sender, EventArgs e)
        {
            // Both the Update Now entry and each feature line added in DropDownOpening route here.
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new EventHandler(Update_Click), sender, e);
            }
            else
            {
                WebClient client = new WebClient();
                string link = _checker[_appName].Link;
                // The first seven characters of the link are dropped before the file name is
                // taken, so Substring throws if the link is shorter than seven characters.
                string app = Path.GetFileName(link.Substring(7));
                string ext = Path.GetExtension(app);
                string local = Path.Combine(
                    Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
                        "Calritia"),
                            Path.GetFileNameWithoutExtension(app) 
                            + _checker[_appName].LatestVersion.ToString() + ext);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                // The local path is also passed as the user state, so the completion handler knows
                // which file to run.
                client.DownloadFileAsync(new Uri(link), local, local);
                SetText("Downloading " + _checker[_appName].AppName + " " +
                            _checker[_appName].LatestVersion.ToString());
                SetImage(Properties.Resources.status_Retrieving);
                // Clearing the sub-items and setting _beenClicked stops the update entries from
                // reappearing on later openings while the download runs or after it finishes.
                DropDownItems.Clear();
                _beenClicked = true;
            }
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            string exe = e.UserState.ToString();
            if (e.Error != null || e.Cancelled)
            {
                // Nothing to run; Update Now is offered again.
                SetText("Could not download " + _appName);
                SetImage(Properties.Resources.exit);
                _beenClicked = false;
            }
            else if (_checker[_appName].RequiresRestart)
            {
                // When the update needs a restart, the user chooses. Yes starts the downloaded
                // file and exits this application; No leaves the file in place and marks the item
                // as downloaded.
                if (MessageBox.Show(_appName + " has been downloaded.  Do you want to update now?", "Version Update",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Process.Start(exe);
                    Application.Exit();
                }
                else
                {
                    MessageBox.Show("Please update at your leisure from '" + exe + "'", "Version Update");
                    SetText("Downloaded " + _appName);
                    SetImage(Properties.Resources.newItem);
                }
            }
            else
            {
                // An update that needs no restart is started at once, while this program keeps
                // running.
                Process.Start(exe);
            }
        }

        private void Parent_DropDownOpened(object sender, EventArgs e)
        {
            // ShowData reads the checker without a null test, so nothing is shown until URL has
            // been set.
            if (_checker != null)
                ShowData();
        }

        private void VersionNotificationMenuItem_DropDownOpening(object sender, EventArgs e)
        {
            if (Owner != null && Owner.InvokeRequired)
            {
                Owner.Invoke(new EventHandler(VersionNotificationMenuItem_DropDownOpening), sender, e);
            }
            else
            {
                // Sub-items are rebuilt from scratch on every opening, so the list reflects the
                // checker's latest data.
                DropDownItems.Clear();
                if (_checker != null)
                {
                    VersionInfo v = _checker[_appName];
                    if (!v.IsEmpty())
                    {
                        if (v.LatestVersion > System.Reflection.Assembly.GetEntryAssembly().GetName().Version
                            && !_beenClicked)
                        {
                            // Entries are added only when a newer version exists and no download
                            // has been started. The Update Now entry is bold, and every feature
                            // line triggers the same download.
                            ToolStripItem t = DropDownItems.Add("Update Now", null, new EventHandler(Update_Click));
                            t.Font = new System.Drawing.Font(t.Font, System.Drawing.FontStyle.Bold);
                            for (int i = 0; i < v.Features.Length; i++)
                            {
                                DropDownItems.Add(v.Features[i], null, new EventHandler(Update_Click));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Define delegates for accessing cross thread
        /// </summary>
        private delegate void TextHandler(string text);
        private delegate void ImageHandler(System.Drawing.Image im);
        private delegate void CheckHandler();
        /// <summary>
        /// BoolHandler carries the disposing flag when Dispose passes itself to Invoke; the other
        /// delegates serve the same purpose for the text, image and ShowData helpers.
        /// </summary>
        private delegate void BoolHandler(bool flag);
    }
}
