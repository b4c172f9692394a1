/*
 * Shows a menu item that offers an update when a VersionChecker lists a newer version of the
 * running application. When the checker raises VersionsRetrieved, the item compares the entry
 * assembly's own version with the version listed under its name, and stays visible only if the
 * listed one is higher. Clicking the item asks the checker to download that update.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Calritia.RSS.Controls;
using System.Reflection;

namespace Calritia.RSS.Controls
{
    public class VersionUpdateMenu : ToolStripMenuItem, ISupportInitialize
    {
        private VersionChecker _checker;

        public VersionUpdateMenu()
        {
            InitializeComponent();
        }

        public VersionChecker VersionChecker
        {
            get
            {
                return _checker;
            }
            set
            {
                // The handler is detached from the old checker first, so a replaced checker stops
                // changing this item.
                if (_checker != null)
                    _checker.VersionsRetrieved -= new EventHandler(_checker_VersionsRetrieved);
                _checker = value;
                if (_checker != null)
                    _checker.VersionsRetrieved += new EventHandler(_checker_VersionsRetrieved);
            }
        }

        #region ISupportInitialize Members

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            this.Text = "Checking for updates";
        }

        #endregion

        private void _checker_VersionsRetrieved(object sender, EventArgs e)
        {
            // The item stays hidden unless the listed version is newer.
            this.Visible = false;
            this.Text = "Version Checked";
            Assembly ass = Assembly.GetEntryAssembly();
            AssemblyName assname = ass.GetName();
            if (_checker.Versions.ContainsKey(assname.Name))
            {
                Version ver = new Version(_checker.Versions[assname.Name]);
                // If "1.2.0" is listed and 1.1.5 is running, the text becomes "New Version:
                // 1.2.0". If "1.1.5" is listed, the text becomes "Version Checked: 1.1.5" and the
                // item stays hidden.
                if (ver > assname.Version)
                {
                    this.Text = @"New Version: " + ver.ToString();
                    this.Visible = true;
                }
                else
                {
                    this.Text += @": " + ver.ToString();
                }
            }
        }

        private void InitializeComponent()
        {
            this.Click += new EventHandler(VersionUpdateMenu_Click);
        }

        private void VersionUpdateMenu_Click(Object sender, EventArgs e)
        {
            Assembly ass = Assembly.GetEntryAssembly();
            AssemblyName assname = ass.GetName();
            // The entry assembly's name is the same key that was looked up in Versions.
            _checker.DownloadUpdate(assname.Name);
        }
    }

}
