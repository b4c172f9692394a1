/*
 * Fills four text boxes from one comment when built, and switches them all between read-only and
 * editable together through ShowEditingControls.
 */
using System;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Shows one comment of an article: its title, author, date and text.
    /// </summary>
    public class CommentControl : UserControl
    {
        private TextBox title;
        private TextBox author;
        private TextBox date;
        private TextBox text;

        public CommentControl(COMMENT comment)
        {
            // Must run before the assignments below, since it creates the text boxes that they
            // fill.
            InitializeComponent();
            title.Text = comment.Title;
            author.Text = comment.Author;
            date.Text = comment.PubDate;
            text.Text = comment.Description;
        }

        /// <summary>
        /// Whether the fields of the comment can be edited.
        /// </summary>
        public bool ShowEditingControls
        {
            // Reads the text box alone; the setter gives all four boxes the same state, so this
            // one stands for them.
            get { return !text.ReadOnly; }
            set
            {
                title.ReadOnly = !value;
                author.ReadOnly = !value;
                date.ReadOnly = !value;
                text.ReadOnly = !value;
            }
        }

        #region Auto-generated WinForm code
        private void InitializeComponent()
        {
            this.title = new System.Windows.Forms.TextBox();
            this.author = new System.Windows.Forms.TextBox();
            this.date = new System.Windows.Forms.TextBox();
            this.text = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // title
            // 
            this.title.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.title.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            this.title.Location = new System.Drawing.Point(3, 3);
            this.title.Name = "title";
            this.title.Size = new System.Drawing.Size(294, 20);
            this.title.TabIndex = 0;
            // 
            // author
            // 
            this.author.Location = new System.Drawing.Point(3, 26);
            this.author.Name = "author";
            this.author.Size = new System.Drawing.Size(145, 20);
            this.author.TabIndex = 1;
            // 
            // date
            // 
            this.date.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.date.Location = new System.Drawing.Point(152, 26);
            this.date.Name = "date";
            this.date.Size = new System.Drawing.Size(145, 20);
            this.date.TabIndex = 2;
            // 
            // text
            // 
            this.text.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.text.Location = new System.Drawing.Point(3, 49);
            this.text.Multiline = true;
            this.text.Name = "text";
            this.text.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.text.Size = new System.Drawing.Size(294, 58);
            this.text.TabIndex = 3;
            // 
            // CommentControl
            // 
            this.Controls.Add(this.title);
            this.Controls.Add(this.author);
            this.Controls.Add(this.date);
            this.Controls.Add(this.text);
            this.Name = "CommentControl";
            this.Size = new System.Drawing.Size(300, 110);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
