/*
 * Shows the comments of one news article as a scrolling stack of read-only comment controls. The
 * article comes either from an assigned list, whose selection changes set Article, or from Article
 * being set directly. Setting Article moves the comments-changed subscription to the new article,
 * may start a comment load, and rebuilds the children. Both event handlers first move onto the
 * control's thread and then rebuild.
 */
using System;
using System.Windows.Forms;

namespace Calritia.RSS.Controls {
    public class UserCommentsControl : Panel {
        // Fields
        private RssArticleList _list;
        private INewsArticle _article;

        // Constructors
        public UserCommentsControl() {
            InitializeComponent();
        }

        // Methods
        private void InitializeComponent() {
            this.AutoScroll = true;
        }

        // Properties
        public RssArticleList ArticleList {
            get { return _list; }
            set {
                // Detaching from the old list first means a replaced list stops driving this
                // control, and reassigning the same list does not subscribe twice.
                if (_list != null) {
                    _list.SelectedIndexChanged -= _list_SelectedIndexChanged;
                }

                _list = value;

                if (_list != null) {
                    _list.SelectedIndexChanged += _list_SelectedIndexChanged;
                }
            }
        }

        public INewsArticle Article {
            get { return _article; }
            set {
                // Unsubscribing the previous article keeps its later comment loads from redrawing
                // this panel.
                if (_article != null) {
                    _article.wfwCommentsChanged -= _article_wfwCommentsChanged;
                }

                _article = value;

                if (_article != null) {
                    _article.wfwCommentsChanged += _article_wfwCommentsChanged;
                    // Comments that nothing has loaded yet are loaded here; the event shows them.
                    if (_article.wfwComments == null && _article.wfwCommentRssURL != "") {
                        _article.RefreshWfwComments();
                    }
                }

                // This runs even for a null article, so clearing Article empties the panel.
                RefreshList();
            }
        }

        // Event Handlers
        private void _article_wfwCommentsChanged(object sender, EventArgs e) {
            // The event may be raised off the UI thread; Invoke blocks until the UI thread reruns
            // this handler with the same arguments.
            if (InvokeRequired) {
                Invoke(new EventHandler(_article_wfwCommentsChanged), new object[] { sender, e });
            } else {
                RefreshList();
            }
        }

        private void _list_SelectedIndexChanged(object sender, EventArgs e) {
            if (InvokeRequired) {
                Invoke(new EventHandler(_list_SelectedIndexChanged), new object[] { sender, e });
            } else {
                // If neither selection is set, Article becomes null and the panel is cleared.
                Article = _list.SelectedArticle ?? _list.SelectedEditableArticle;
            }
        }

        private void RefreshList() {
            SuspendLayout();
            Cursor = Cursors.AppStarting;
            try {
                Controls.Clear();
                if (_article != null) {
                    if (_article.wfwComments != null) {
                        foreach (COMMENT c in _article.wfwComments) {
                            CommentControl cc = new CommentControl(c);
                            // Top-docked children stack in reverse order of adding, so the last
                            // comment appears uppermost.
                            cc.Dock = DockStyle.Top;
                            cc.ShowEditingControls = false;
                            this.Controls.Add(cc);
                        }
                    }
                }
            } finally {
                // The finally block restores layout and the cursor even when building a comment
                // control throws.
                ResumeLayout();
                Cursor = Cursors.Default;
            }
        }
    }
}
