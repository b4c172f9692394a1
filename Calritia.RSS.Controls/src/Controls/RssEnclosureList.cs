/*
 * A ListBox that shows the enclosures of one article and follows the selection of a linked
 * RssArticleList. When that list's selection changes, the matching article (editable preferred) is
 * set as Article, which rebuilds the items from its Enclosures. Adding, editing and removing
 * enclosures, through the context menu or a double-click, work only when the article is an
 * IEditableNewsArticle, and each refreshes the list afterwards. BeginInit and EndInit only toggle
 * a flag that holds back listing while the control is being initialized.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

#pragma warning disable 1591
namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Displays a list of media objects (enclosures) associated with the current RSS article. Provides
    /// support for right-click to remove or add items for the current, linked article.
    /// </summary>
    public sealed class RssEnclosureList : ListBox, ISupportInitialize
    {
        /// <summary>
        /// May hold a read-only or an editable article; each editing action checks its runtime type
        /// before changing anything.
        /// </summary>
        INewsArticle _article;
        RssArticleList _articleList;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolStripMenuItem addEnclosure;
        private System.Windows.Forms.ToolStripMenuItem removeEnclosure;
        /// <summary>
        /// True only between BeginInit and EndInit.
        /// </summary>
        bool _init = false;

        public RssEnclosureList()
            : base()
        {
            InitializeComponent();
            // The menu and its items are built in InitializeComponent, so they must exist before
            // the menu is attached and the click handlers are wired here.
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.DoubleClick += new EventHandler(RssEnclosureList_DoubleClick);
            this.addEnclosure.Click += new EventHandler(addEnclosure_Click);
            this.removeEnclosure.Click += new EventHandler(removeEnclosure_Click);
        }

        /// <summary>
        /// The current Article being displayed either in editable mode, or read-only mode.
        /// </summary>
        [Browsable(false), Category("Calritia"), Description("The Article to be edited / viewed")]
        public INewsArticle Article
        {
            get { return _article; }
            set
            {
                _article = value;
                // An article set during initialization is stored but not listed, and EndInit does
                // not list it, so it appears only when Article is set again.
                if (!_init)
                {
                    ShowEnclosures();
                }
            }
        }

        /// <summary>
        /// The instance of an ArticleList that will be coordinated by this control
        /// </summary>
        [Browsable(true), Description("The ArticleList used to control which Article is to be edited/viewed"),
        Category("Calritia")]
        public RssArticleList ArticleList
        {
            get { return _articleList; }
            set
            {
                // Unsubscribes from the previous list so that only the current one drives this
                // control; removing a new delegate works because delegates compare equal by target
                // and method.
                if (_articleList != null)
                {
                    _articleList.SelectedIndexChanged -= new EventHandler(_articleList_SelectedIndexChanged);
                }
                _articleList = value;
                if (_articleList != null)
                {
                    _articleList.SelectedIndexChanged += new EventHandler(_articleList_SelectedIndexChanged);
                }
            }
        }

        private void ShowEnclosures()
        {
            Items.Clear();

            // A null article leaves the list empty.
            if (Article != null)
            {
                foreach (INewsEnclosure enc in Article.Enclosures)
                {
                    // The enclosure objects themselves are stored as items, so their ToString
                    // gives the shown text, and the double-click and remove handlers cast
                    // SelectedItem back to INewsEnclosure.
                    Items.Add(enc);
                }
            }
        }

        private void _articleList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Events from any list other than the linked one are ignored.
            if (_articleList == sender)
            {
                // Editable is checked first, so when the linked list has both an editable and a
                // read-only feed, the editable article wins; with no selection, Article becomes
                // null and the list empties.
                if (_articleList.SelectedEditableArticle != null)
                {
                    Article = _articleList.SelectedEditableArticle;
                }
                else if (_articleList.SelectedArticle != null)
                {
                    Article = _articleList.SelectedArticle;
                }
                else
                {
                    Article = null;
                }
            }
        }

        private void RssEnclosureList_DoubleClick(object sender, EventArgs e)
        {
            if (SelectedItem != null && _article is IEditableNewsArticle)
            {
                lock (this)
                {
                    EnclosureForm form = new EnclosureForm((INewsEnclosure)SelectedItem);
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        IEditableNewsArticle iena = (IEditableNewsArticle)_article;
                        // An edit is made as a removal followed by an add, so the enclosure ends
                        // up at the end of the list. The old entry is found by its URL. As for an
                        // add, an invalid size or URL throws before anything is changed.
                        Uri url = new Uri(form.WebPath.Text + form.Filename.Text);
                        int size = Int32.Parse(form.Sizebytes.Text);
                        iena.RemoveEnclosure(((INewsEnclosure)SelectedItem).URL);
                        iena.AddEnclosure(url, form.MimeType.Text, size);
                    }
                }
                // Runs whether or not the dialog was confirmed.
                ShowEnclosures();
            }
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // Recomputed each time the menu opens, so removal needs a selected item and both items
            // need an editable article.
            removeEnclosure.Enabled = this.SelectedIndex >= 0 && _article != null && _article is IEditableNewsArticle;
            addEnclosure.Enabled = _article != null && _article is IEditableNewsArticle;
        }

        private void removeEnclosure_Click(object sender, EventArgs e)
        {
            if (this.SelectedIndex >= 0 && _article != null && _article is IEditableNewsArticle)
            {
                if (MessageBox.Show("Are you sure you want to permanently remove " + SelectedItem.ToString() + " from this article?", "Remove Enclosed Media", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    ((IEditableNewsArticle)_article).RemoveEnclosure(((INewsEnclosure)SelectedItem).URL);
                    ShowEnclosures();
                }
            }
        }

        private void addEnclosure_Click(object sender, EventArgs e)
        {
            if (_article != null && _article is IEditableNewsArticle)
            {
                lock (this)
                {
                    EnclosureForm form = new EnclosureForm();
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        IEditableNewsArticle iena = (IEditableNewsArticle)_article;
                        // The URL is the WebPath text joined directly to the Filename text, so
                        // WebPath needs its own trailing slash; a malformed URL or non-numeric
                        // size throws before anything is added.
                        iena.AddEnclosure(new Uri(form.WebPath.Text + form.Filename.Text), form.MimeType.Text, Int32.Parse(form.Sizebytes.Text));
                    }
                }
                ShowEnclosures();
            }
        }

        /// <summary>
        /// Performed when an XML template has been created - per ISupportInitialize.
        /// Suppresses listing of the enclosures until initialization has entirely completed.
        /// </summary>
        public void BeginInit()
        {
            _init = true;
        }

        /// <summary>
        /// Performed to specify the initialization has finished.
        /// Enclosures are listed again whenever the Article changes.
        /// </summary>
        public void EndInit()
        {
            _init = false;
        }

        #region Auto-generated WinForm code
        /// <summary>
        /// Builds the context menu and hooks its Opening event to contextMenuStrip1_Opening, which
        /// sets the items' enabled state.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addEnclosure = new System.Windows.Forms.ToolStripMenuItem();
            this.removeEnclosure = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addEnclosure,
            this.removeEnclosure});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(190, 48);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // addEnclosure
            // 
            this.addEnclosure.Name = "addEnclosure";
            this.addEnclosure.Size = new System.Drawing.Size(189, 22);
            this.addEnclosure.Text = "Add enclosed media...";
            this.addEnclosure.ToolTipText = "Add a new media item to the article";
            // 
            // removeEnclosure
            // 
            this.removeEnclosure.Name = "removeEnclosure";
            this.removeEnclosure.Size = new System.Drawing.Size(189, 22);
            this.removeEnclosure.Text = "Remove Enclosed Media";
            this.removeEnclosure.ToolTipText = "Remove the selected media item from the article";
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
