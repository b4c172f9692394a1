/*
 * Shows an article's comments in a docked panel and sends a new comment through the article. The
 * panel gets the article when the form is built and loses it when the form closes. After a send,
 * the comment box is emptied, and the comments are reloaded if the article has a comment RSS
 * address.
 */
using System;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Shows the wfw comments of an article and sends a new comment to its comment address.
    /// </summary>
    public class CommentsForm : Form
    {
        private readonly INewsArticle _article;
        private UserCommentsControl comments;
        private Panel panel1;
        private Label label1;
        private TextBox fromEmail;
        private TextBox comment;
        private Button send;
        private Button close;

        public CommentsForm(INewsArticle article)
        {
            InitializeComponent();
            _article = article;
            Text = "Comments - " + article.Title;
            // The panel loads the comments when nothing has loaded them yet.
            comments.Article = article;
        }

        private void send_Click(object sender, EventArgs e)
        {
            // Both fields go as typed; nothing here checks them, so empty text is sent as it is.
            _article.MakeWfwComment(comment.Text, fromEmail.Text);
            comment.Text = "";
            // Loads the comments again, so that the new one is shown.
            if (_article.wfwCommentRssURL != "")
                _article.RefreshWfwComments();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the panel from following the article's comments once the form has gone.
            comments.Article = null;
            base.OnFormClosed(e);
        }

        #region Auto-generated WinForm code
        private void InitializeComponent()
        {
            this.comments = new Calritia.RSS.Controls.UserCommentsControl();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.fromEmail = new System.Windows.Forms.TextBox();
            this.comment = new System.Windows.Forms.TextBox();
            this.send = new System.Windows.Forms.Button();
            this.close = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comments
            // 
            this.comments.Dock = System.Windows.Forms.DockStyle.Fill;
            this.comments.Name = "comments";
            this.comments.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.fromEmail);
            this.panel1.Controls.Add(this.comment);
            this.panel1.Controls.Add(this.send);
            this.panel1.Controls.Add(this.close);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(340, 120);
            this.panel1.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 6);
            this.label1.Name = "label1";
            this.label1.Text = "Your email:";
            // 
            // fromEmail
            // 
            this.fromEmail.Location = new System.Drawing.Point(80, 3);
            this.fromEmail.Name = "fromEmail";
            this.fromEmail.Size = new System.Drawing.Size(254, 20);
            this.fromEmail.TabIndex = 0;
            // 
            // comment
            // 
            this.comment.Location = new System.Drawing.Point(3, 29);
            this.comment.Multiline = true;
            this.comment.Name = "comment";
            this.comment.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.comment.Size = new System.Drawing.Size(331, 56);
            this.comment.TabIndex = 1;
            // 
            // send
            // 
            this.send.Location = new System.Drawing.Point(178, 91);
            this.send.Name = "send";
            this.send.Size = new System.Drawing.Size(75, 23);
            this.send.TabIndex = 2;
            this.send.Text = "&Send";
            this.send.Click += new System.EventHandler(this.send_Click);
            // 
            // close
            // 
            this.close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.close.Location = new System.Drawing.Point(259, 91);
            this.close.Name = "close";
            this.close.Size = new System.Drawing.Size(75, 23);
            this.close.TabIndex = 3;
            this.close.Text = "Close";
            // 
            // CommentsForm
            // 
            this.CancelButton = this.close;
            this.ClientSize = new System.Drawing.Size(340, 360);
            this.Controls.Add(this.comments);
            this.Controls.Add(this.panel1);
            this.Name = "CommentsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
