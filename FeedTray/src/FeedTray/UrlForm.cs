/*
 * Dialog that asks for a feed address. OK stays disabled until the text is an absolute URI, and
 * the caller reads Value after the dialog closes.
 */
using System;
using System.Windows.Forms;

namespace FeedTray
{
    /// <summary>
    /// Asks for the address of a new feed. OK is only possible with a well-formed absolute
    /// address.
    /// </summary>
    public class UrlForm : Form
    {
        private Label label1;
        private TextBox url;
        private Button ok;
        private Button cancel;

        public UrlForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The address that was typed.
        /// </summary>
        public Uri Value
        {
            // Parses again on every read, and throws on text that is not a valid URI.
            get { return new Uri(url.Text); }
        }

        private void url_TextChanged(object sender, EventArgs e)
        {
            // Runs on each edit, so a relative address such as "feed.xml" keeps OK disabled.
            ok.Enabled = Uri.IsWellFormedUriString(url.Text, UriKind.Absolute);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.url = new System.Windows.Forms.TextBox();
            this.ok = new System.Windows.Forms.Button();
            this.cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Text = "Address of the feed:";
            // 
            // url
            // 
            this.url.Location = new System.Drawing.Point(12, 28);
            this.url.Name = "url";
            this.url.Size = new System.Drawing.Size(360, 20);
            this.url.TabIndex = 0;
            this.url.TextChanged += new System.EventHandler(this.url_TextChanged);
            // 
            // ok
            // 
            this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ok.Enabled = false;
            this.ok.Location = new System.Drawing.Point(216, 58);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "OK";
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancel.Location = new System.Drawing.Point(297, 58);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "Cancel";
            // 
            // UrlForm
            // 
            this.AcceptButton = this.ok;
            this.CancelButton = this.cancel;
            this.ClientSize = new System.Drawing.Size(384, 93);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.url);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UrlForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Add new Feed";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
