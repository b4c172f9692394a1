/*
 * Example window that links one RssArticleList to an enclosure list and a comments control. Open
 * decides by the address: a file address loads the feed for editing and enables Save, and any
 * other address is downloaded for reading only.
 */
using System;
using System.Windows.Forms;
using Calritia.RSS.Controls;

namespace FeedViewer
{
    /// <summary>
    /// Example host for the controls that FeedTray does not use: the articles of a feed, the
    /// enclosures and the comments of the selected article. An http address is read; a file is
    /// opened for editing and saved with Save.
    /// </summary>
    public class FeedViewerForm : Form
    {
        private TextBox address;
        private Button open;
        private Button save;
        private Panel top;
        private RssArticleList articleList;
        private RssEnclosureList enclosureList;
        private UserCommentsControl comments;

        [STAThread]
        static void Main()
        {
            Application.Run(new FeedViewerForm());
        }

        public FeedViewerForm()
        {
            InitializeComponent();
            // Both controls take the article list so that they follow its selection.
            enclosureList.ArticleList = articleList;
            comments.ArticleList = articleList;
        }

        private void open_Click(object sender, EventArgs e)
        {
            // Text that is not an absolute URI makes this constructor throw before anything is
            // loaded.
            Uri url = new Uri(address.Text);
            if (url.IsFile)
                articleList.LoadNewsFeedForEditing(address.Text, articleList.CompanyRegistrationEmail, null);
            else
            {
                articleList.URL = url;
                articleList.Retrieve();
            }
            // Only a feed opened from a file has an EditableNewsFeed to save. An http address
            // turns Save off again.
            save.Enabled = url.IsFile;
        }

        private void save_Click(object sender, EventArgs e)
        {
            articleList.EditableNewsFeed.Save();
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.top = new System.Windows.Forms.Panel();
            this.address = new System.Windows.Forms.TextBox();
            this.open = new System.Windows.Forms.Button();
            this.save = new System.Windows.Forms.Button();
            this.articleList = new Calritia.RSS.Controls.RssArticleList();
            this.enclosureList = new Calritia.RSS.Controls.RssEnclosureList();
            this.comments = new Calritia.RSS.Controls.UserCommentsControl();
            ((System.ComponentModel.ISupportInitialize)(this.articleList)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.enclosureList)).BeginInit();
            this.top.SuspendLayout();
            this.SuspendLayout();
            // 
            // top
            // 
            this.top.Controls.Add(this.address);
            this.top.Controls.Add(this.open);
            this.top.Controls.Add(this.save);
            this.top.Dock = System.Windows.Forms.DockStyle.Top;
            this.top.Size = new System.Drawing.Size(640, 30);
            // 
            // address
            // 
            this.address.Location = new System.Drawing.Point(3, 5);
            this.address.Size = new System.Drawing.Size(470, 20);
            this.address.Text = "http://www.samples.example/science.xml";
            // 
            // open
            // 
            this.open.Location = new System.Drawing.Point(479, 3);
            this.open.Size = new System.Drawing.Size(75, 23);
            this.open.Text = "Open";
            this.open.Click += new System.EventHandler(this.open_Click);
            // 
            // save
            // 
            this.save.Enabled = false;
            this.save.Location = new System.Drawing.Point(560, 3);
            this.save.Size = new System.Drawing.Size(75, 23);
            this.save.Text = "Save";
            this.save.Click += new System.EventHandler(this.save_Click);
            // 
            // articleList
            // 
            this.articleList.Dock = System.Windows.Forms.DockStyle.Left;
            this.articleList.ShowCommentCount = true;
            this.articleList.Size = new System.Drawing.Size(300, 420);
            // 
            // enclosureList
            // 
            this.enclosureList.Dock = System.Windows.Forms.DockStyle.Top;
            this.enclosureList.Size = new System.Drawing.Size(340, 80);
            // 
            // comments
            // 
            this.comments.Dock = System.Windows.Forms.DockStyle.Fill;
            // 
            // FeedViewerForm
            // 
            this.ClientSize = new System.Drawing.Size(640, 450);
            this.Controls.Add(this.comments);
            this.Controls.Add(this.enclosureList);
            this.Controls.Add(this.articleList);
            this.Controls.Add(this.top);
            this.Text = "Feed Viewer";
            ((System.ComponentModel.ISupportInitialize)(this.articleList)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.enclosureList)).EndInit();
            this.top.ResumeLayout(false);
            this.top.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
