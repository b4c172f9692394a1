/*
 * Shows a news feed in a WinForms tree, with one root node per article category and one child node
 * per article; each child node's Tag holds its INewsArticle. The optional "recipient" controls are
 * filled with feed fields by RefreshData and with the selected article's fields by the AfterSelect
 * handler. LoadValuesFromRecipients copies any edits in them back into the model. A feed comes
 * from the URL setter followed by Retrieve, whose asynchronous completion rebuilds the tree and
 * raises NewsfeedRetrieved, or from LoadFromFile. Read state is set by BeforeSelect after an
 * article has been shown for more than five seconds, and the shared NewsFeeds.Instance event
 * recolours the matching node.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.IO;

namespace Calritia.RSS.Controls
{
	/// <summary>
	/// Provides a tree view of an RSS feed where nodes are added for each article.  
	/// </summary>
	public class RssTreeView : System.Windows.Forms.TreeView
	{
		/// <summary>
		/// The feed being shown, which is null until URL is set or LoadFromFile runs. RemoveNode,
		/// AddArticle and the enclosure methods use it without a null check, so call them only once
		/// a feed is loaded.
		/// </summary>
		private INewsFeed _newsfeed;
		/// <summary>
		/// Passed to the NewsFeed constructor when URL is set, so it must be assigned before URL to
		/// take effect.
		/// </summary>
		private string _email;
        /// <summary>
        /// Article recipients, each optional. Each one receives one field of the selected article
        /// in AfterSelect and gives it back in LoadValuesFromRecipients; a null recipient is
        /// skipped in both directions.
        /// </summary>
        private Control _titleRecipient;
		private Control _descriptionRecipient;
		private Control _linkRecipient;
		private Control _authorRecipient;
		private Control _idRecipient;
		private Control _dateRecipient;
		/// <summary>
		/// Gets the article's EnclosureList as its DataSource rather than text, and is never read
		/// back.
		/// </summary>
		private ListControl _enclosureRecipient;
		private Control _commentRecipient;
		private Control _commentReadRecipient;

		private Control _feedTitleRecipient;
		private Control _feedDescriptionRecipient;
		private Control _feedAuthorRecipient;
		private Control _feedLanguageRecipient;
		private Control _feedCopyrightRecipient;
		private Control _feedImageFolderRecipient;
		private Control _feedImageNameRecipient;
		/// <summary>
		/// Receives the feed Image in RefreshData and again each time ImageRetrieved fires.
		/// </summary>
		private PictureBox _feedImageRecipient;

		/// <summary>
		/// Create an instance of the treeview
		/// </summary>
		public RssTreeView()
		{
			this.AfterSelect += new TreeViewEventHandler(RssTreeView_AfterSelect);
			this.BeforeSelect += new TreeViewCancelEventHandler(RssTreeView_BeforeSelect);
			this.AfterLabelEdit +=new NodeLabelEditEventHandler(RssTreeView_AfterLabelEdit);
			this.KeyDown += new KeyEventHandler(RssTreeView_KeyDown);

			if(!DesignMode)
			{
				// The handler is attached to a shared instance; Dispose detaches it.
				NewsFeeds.Instance.IsReadChanged += new NewsFeeds.IsReadChangedHandler(Instance_IsReadChanged);
			}
			// Keeps the selected node highlighted while focus is in a recipient text box.
			this.HideSelection = false;

		}

		/// <summary>
		/// Save the control's recipient's contents to the newsfeed
		/// </summary>
		public void LoadValuesFromRecipients()
		{
			// Feed-level values are written first. These steps dereference _newsfeed whenever a
			// feed recipient is set.
			if(_feedTitleRecipient!=null)
				_newsfeed.Title = _feedTitleRecipient.Text;
			if(_feedDescriptionRecipient!=null)
				_newsfeed.Description = _feedDescriptionRecipient.Text;
			if(_feedAuthorRecipient!=null)
				_newsfeed.Author = _feedAuthorRecipient.Text;
			if(_feedCopyrightRecipient!=null)
				_newsfeed.Copyright = _feedCopyrightRecipient.Text;
			if(_feedLanguageRecipient!=null)
				_newsfeed.Language = _feedLanguageRecipient.Text;

			if(SelectedNode!=null)
			{
				// Category nodes have no Tag, so only a selected article node writes its fields
				// back.
				if(SelectedNode.Tag!=null)
				{
					INewsArticle a = (INewsArticle)SelectedNode.Tag;
					if(_titleRecipient!=null)
						a.Title = _titleRecipient.Text;
					if(_descriptionRecipient!=null)
						a.Description = _descriptionRecipient.Text;
					if(_linkRecipient!=null)
						a.Link = _linkRecipient.Text;
					if(_authorRecipient!=null)
						a.Author = _authorRecipient.Text;
					if(_idRecipient!=null)
						a.ID = _idRecipient.Text;
					// The date box holds the ToLongDateString text written by AfterSelect, so the
					// parsed value has midnight as its time of day.
					if(_dateRecipient!=null)
						a.PublicationDate = DateTime.Parse(_dateRecipient.Text);
					if(_commentRecipient!=null)
						a.wfwCommentsURL = _commentRecipient.Text;
					if(_commentReadRecipient!=null)
						a.wfwCommentRssURL = _commentReadRecipient.Text;
				
					// RefreshData clears and rebuilds every node, which drops the selection. The
					// code that follows finds the article again under its possibly new title.
					RefreshData();
				
					if(_titleRecipient!=null)
					{
						// Article nodes are keyed by title, and the search covers all categories.
						// When titles repeat, the first match is selected.
						TreeNode[] nodes = this.Nodes.Find(_titleRecipient.Text, true);
						if(nodes.Length>0)
							SelectedNode = nodes[0];
					}
				}
			}
		}

		/// <summary>
		/// Create a feed from a file
		/// </summary>
		/// <param name="filename"></param>
		public void LoadFromFile(string filename)
		{
			// Only ImageRetrieved is subscribed here; the nodes are built at once from the
			// returned feed instead of waiting for a download.
			_newsfeed = NewsFeeds.FromFile(filename);
			_newsfeed.ImageRetrieved += new EventHandler(_newsfeed_ImageRetrieved);
			RefreshData();
		}

		/// <summary>
		/// Save from a file
		/// </summary>
		/// <param name="filename"></param>
		public void SaveToFile(string filename)
		{
			if(_newsfeed!=null)
			{
				// The articles are sorted by date so that they are saved in publication-date
				// order.
				_newsfeed.SortArticlesByDate();
				_newsfeed.Save(filename);
			}
		}

		/// <summary>
		/// Retrieve the source from the url
		/// </summary>
		/// <remarks>Asynchronous Call</remarks>
		public void Retrieve()
		{
			// The call goes through IAsyncWebObject and returns immediately. The outcome arrives
			// later in _newsfeed_ObjectRetrieved.
			if(_newsfeed==null)
				throw new InvalidOperationException("Cannot retrieve until the URL has been set");
			((IAsyncWebObject)_newsfeed).Retrieve();
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("The URL of the RSS feed.")]
		public string URL
		{
			get
			{
				if(_newsfeed!=null)
					return _newsfeed.URL;
				return null;
			}
			set
			{
				// Every assignment replaces the feed with a new NewsFeed built from the value and
				// the current CompanyRegistrationEmail. Nothing is downloaded until Retrieve is
				// called.
				_newsfeed = new NewsFeed(value, CompanyRegistrationEmail);
				_newsfeed.ObjectRetrieved += new EventHandler(_newsfeed_ObjectRetrieved);
				_newsfeed.ImageRetrieved += new EventHandler(_newsfeed_ImageRetrieved);
			}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("The email of the contact within the company that registered the url.  This is used as part of the identifying key.")]
		public string CompanyRegistrationEmail
		{
			get
			{
				return _email;
			}
			set
			{
				_email = value;
			}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's descripion.  Usually a Text Box.")]
		public Control ArticleDescriptionRecipient
		{
			get { return _descriptionRecipient; }
			set{_descriptionRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's title.  Usually a Text Box.")]
		public Control ArticleTitleRecipient
		{
			get { return _titleRecipient; }
			set{_titleRecipient = value;}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's date.  Usually a Text Box.")]
		public Control ArticleDateRecipient
		{
			get { return _dateRecipient; }
			set{_dateRecipient = value;}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's link.  Usually a Text Box.")]
		public Control ArticleLinkRecipient
		{
			get { return _linkRecipient; }
			set{_linkRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's author.  Usually a Text Box.")]
		public Control ArticleAuthorRecipient
		{
			get { return _authorRecipient; }
			set{_authorRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's ID.  Usually a Text Box.")]
		public Control ArticleIDRecipient
		{
			get { return _idRecipient; }
			set{_idRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its List property set to the selected article's enclosure.  Usually a List Box.")]
		public ListControl ArticleEnclosuresRecipient
		{
			get { return _enclosureRecipient; }
			set{_enclosureRecipient = value;}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's Comment URL (wfw).  Usually a Text Box.")]
		public Control ArticleCommentRecipient
		{
			get { return _commentRecipient; }
			set{_commentRecipient = value;}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the selected article's comment reading URL (wfw).  Usually a Text Box.")]
		public Control ArticleReadCommentRecipient
		{
			get { return _commentReadRecipient; }
			set{_commentReadRecipient = value;}
		}

		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Title.  Usually a Text Box.")]
		public Control NewsfeedTitleRecipient
		{
			get { return _feedTitleRecipient; }
			set{_feedTitleRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the picturebox that is to have its Image set to the Newsfeed's Image.")]
		public PictureBox NewsfeedImageRecipient
		{
			get { return _feedImageRecipient; }
			set {_feedImageRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Description.  Usually a Text Box.")]
		public Control NewsfeedDescriptionRecipient
		{
			get { return _feedDescriptionRecipient; }
			set{_feedDescriptionRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Author.  Usually a Text Box.")]
		public Control NewsfeedAuthorRecipient
		{
			get { return _feedAuthorRecipient; }
			set{_feedAuthorRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Copyright.  Usually a Text Box.")]
		public Control NewsfeedCopyrightRecipient
		{
			get { return _feedCopyrightRecipient; }
			set{_feedCopyrightRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Language.  Usually a Text Box.")]
		public Control NewsfeedLanguageRecipient
		{
			get { return _feedLanguageRecipient; }
			set{_feedLanguageRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's ImageFolder.  Usually a Text Box.")]
		public Control NewsfeedImageFolderRecipient
		{
			get { return _feedImageFolderRecipient; }
			set{_feedImageFolderRecipient = value;}
		}
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("Set this to the control that is to have its Text property set to the Newsfeed's Image Name.  Usually a Text Box.")]
		public Control NewsfeedImageNameRecipient
		{
			get { return _feedImageNameRecipient; }
			set{_feedImageNameRecipient = value;}
		}

		/// <summary>
		/// Reads as an empty string when there is no feed. A write is ignored when there is no
		/// feed, and null is stored as an empty string.
		/// </summary>
		[System.ComponentModel.Category("General"), System.ComponentModel.Description("The complete URL to the newsfeed's image"), System.ComponentModel.Browsable(false)]
		public string NewsfeedImagePath
		{
			get
			{
				if(_newsfeed==null)
					return "";
				return _newsfeed.ImagePath;
			}
			set
			{
				if(_newsfeed!=null)
				{
					if(value==null)
						_newsfeed.ImagePath = "";
					else
						_newsfeed.ImagePath = value;
				}
				
			}
		}

		/// <summary>
		/// Backing delegate for NewsfeedRetrieved, which is raised after each retrieval completes.
		/// </summary>
		private EventHandler _newsfeedRetrievedHandlers;//holds the delegates for attaching to events of feed retrieved
		[System.ComponentModel.Category("Data"), System.ComponentModel.Description("Fires when the newsfeed has been loaded")]
		public event EventHandler NewsfeedRetrieved
		{
			add{_newsfeedRetrievedHandlers+=value;}
			remove{_newsfeedRetrievedHandlers-=value;}
		}

		/// <summary>
		/// Lets RefreshData be passed to Invoke so that it runs on the control's thread.
		/// </summary>
		delegate void CheckHandler();
		/// <summary>
		/// Refresh the data using the control recipients
		/// </summary>
		public void RefreshData()
		{
			// When called from the download callback's thread, RefreshData re-enters itself on the
			// UI thread through the synchronous Invoke and returns.
			if(InvokeRequired)
			{
				Invoke(new CheckHandler(RefreshData), new object[]{});
				return;
			}
			if(_newsfeed!=null)
			{
				// This is a full rebuild, so the selection and the expanded state of nodes are
				// lost each time.
				this.Nodes.Clear();
		
				// Each article goes under the root node of its category. The node key and text are
				// both the title, which Nodes.Find elsewhere relies on.
				foreach(INewsArticle article in _newsfeed.Articles.Values)
				{
					TreeNode c = AddorFindCategory(article.Category);
						
					TreeNode n = c.Nodes.Add(article.Title, article.Title);
					// Unread articles are drawn in blue. Instance_IsReadChanged turns them black when
					// read, and blue again when unread.
					if(!article.IsRead)
						n.ForeColor = Color.Blue;
					n.Tag = article;
				}
				
				if(_feedTitleRecipient!=null)
					_feedTitleRecipient.Text = _newsfeed.Title;
				if(_feedDescriptionRecipient!=null)
					_feedDescriptionRecipient.Text = _newsfeed.Description;
				if(_feedAuthorRecipient!=null)
					_feedAuthorRecipient.Text = _newsfeed.Author;
				if(_feedCopyrightRecipient!=null)
					_feedCopyrightRecipient.Text = _newsfeed.Copyright;
				if(_feedLanguageRecipient!=null)
					_feedLanguageRecipient.Text = _newsfeed.Language;
				if(_feedImageFolderRecipient!=null)
					_feedImageFolderRecipient.Text = _newsfeed.ImageFolder;
				// Only the file name part is shown: an ImagePath of "images/logo.png" shows
				// "logo.png".
				if(_feedImageNameRecipient!=null)
					_feedImageNameRecipient.Text = System.IO.Path.GetFileName(_newsfeed.ImagePath);
				if(_feedImageRecipient!=null)
					_feedImageRecipient.Image = _newsfeed.Image;
			}
		}

		/// <summary>
		/// Remove a node from the collection
		/// </summary>
		/// <param name="node"></param>
		public void RemoveNode(TreeNode node)
		{
			// A node without a parent is a category, so every article under it is removed from the
			// feed by title before the node itself is removed.
			if(node.Parent==null)
			{
				if(MessageBox.Show(this, "This will delete all articles in the category " + node.Text + ".  Are you sure?", "Calritia FeedWrite", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)== DialogResult.Yes)
				{
					ArrayList al = new ArrayList();
					foreach(TreeNode t in node.Nodes)
						al.Add(t.Text);
					foreach(string s in al)
						_newsfeed.RemoveArticle(s);
					
					node.Remove();
				}
			}
			else
			{
				// An article node is removed from the feed by its text, which is its title.
				if(MessageBox.Show(this, "This will permanently delete the article " + node.Text + ".  Are you sure?", "Calritia FeedWrite", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)== DialogResult.Yes)
				{
					_newsfeed.RemoveArticle(node.Text);
					node.Remove();
				}		
			}		
		}
		
		/// <summary>
		/// Add a new article
		/// </summary>
		/// <param name="category"></param>
		public void AddArticle(string category)
		{
			// The article is titled "New Article". After the rebuild, the first node with that key
			// is selected, which may be an older one if several exist.
			_newsfeed.AddNewArticle("New Article", category);
			RefreshData();
			TreeNode[] t = Nodes.Find("New Article", true);
			if(t.Length>0)
				SelectedNode = t[0];
		}

		/// <summary>
		/// Add a placeholder enclosure to an article and open it for editing
		/// </summary>
		public void AddNewEnclosureToArticle(string articleTitle)
		{
			// The enclosure is added with size 0, and the edit dialog then finds it through the
			// same URL.
			AddEnclosureToArticle(articleTitle, "http://www.calritia.example", "text/plain", 0);
			EditEnclosure(articleTitle, "http://www.calritia.example");
		}

		/// <summary>
		/// Add enclosure to an article
		/// </summary>
		/// <param name="articleTitle"></param>
		/// <param name="url"></param>
		/// <param name="mimetype"></param>
		/// <param name="nBytes"></param>
		public void AddEnclosureToArticle(string articleTitle, string url, string mimetype, int nBytes)
		{
			// Articles are looked up by title. Rerunning the AfterSelect handler afterwards
			// rebinds the enclosure list and the other recipients for the current selection.
			INewsArticle a = _newsfeed.Articles[articleTitle];
			if(a!=null)
			{
				a.AddEnclosure(url, mimetype, nBytes);
				RssTreeView_AfterSelect(this, new TreeViewEventArgs(this.SelectedNode, TreeViewAction.Unknown));
			}
		}

		/// <summary>
		/// Remove an enclosure
		/// </summary>
		/// <param name="articleTitle"></param>
		/// <param name="url"></param>
		public void RemoveEnclosureFromArticle(string articleTitle, string url)
		{
			INewsArticle a = _newsfeed.Articles[articleTitle];
			if(a!=null)
			{
				a.RemoveEnclosure(url);
				RssTreeView_AfterSelect(this, new TreeViewEventArgs(this.SelectedNode, TreeViewAction.Unknown));
			}
		}

		/// <summary>
		/// Edit an enclosure.  Triggers an edit form that allows the user to modify teh enclosure's properties
		/// </summary>
		/// <param name="articleTitle"></param>
		/// <param name="url"></param>
		public void EditEnclosure(string articleTitle, string url)
		{
			INewsArticle a = _newsfeed.Articles[articleTitle];
			
			if(a!=null)
			{
				INewsEnclosure ne = a.Enclosures[url];
				if(ne!=null)
				{
					
					EnclosureForm ef = new EnclosureForm();
					string absoluteUrl = ne.URL;
					int lastSlash = absoluteUrl.LastIndexOf("/");
					
					ef.WebPath.Text = absoluteUrl.Substring(0, lastSlash);
					ef.Filename.Text = absoluteUrl.Substring(lastSlash+1);
					ef.Sizebytes.Text = ne.Size.ToString();
					ef.MimeType.Text = ne.MediaType;

					if(ef.ShowDialog()==DialogResult.OK)
					{
						// int.Parse throws if the size box does not hold a whole number, before
						// the old enclosure is removed.
						int size = int.Parse(ef.Sizebytes.Text);
						// Pending edits in the recipient boxes are saved first, because
						// AddEnclosureToArticle reruns the AfterSelect handler, which overwrites
						// those boxes from the model.
						LoadValuesFromRecipients();
						// The old entry is removed by its URL, and path and file name are joined
						// with "/" to rebuild the URL, reversing the split above.
						a.Enclosures.Remove(ne.URL);
						AddEnclosureToArticle(articleTitle, ef.WebPath.Text + "/" + ef.Filename.Text, ef.MimeType.Text, size);
					}
				}
			}

		}
		/// <summary>
		/// Returns null when nothing is selected or when the selected node is a category root.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		private INewsArticle SelectedArticle
		{
			get
			{
				TreeNode n = this.SelectedNode;
				if(n==null)
					return null;
				if(n.Parent ==null)
					return null;
				return (INewsArticle)n.Tag;
			}
		}

		/// <summary>
		/// Runs when a retrieval completes. Refresh exceptions are swallowed so that
		/// NewsfeedRetrieved is still raised.
		/// </summary>
		private void _newsfeed_ObjectRetrieved(object sender, EventArgs e)
		{
			try
			{
				RefreshData();
			}
			catch(Exception)
			{
			}
			if(_newsfeedRetrievedHandlers!=null)
				_newsfeedRetrievedHandlers(this, new EventArgs());

		}

		/// <summary>
		/// The image can arrive on another thread, so the call is marshalled through the picture
		/// box with the same arguments and the image is then assigned on the UI thread.
		/// </summary>
		private void _newsfeed_ImageRetrieved(object sender, EventArgs e)
		{
			if(_feedImageRecipient != null)
				if(this._feedImageRecipient.InvokeRequired)
				{
					this._feedImageRecipient.Invoke(new EventHandler(_newsfeed_ImageRetrieved), new object[]{sender, e});
					return;
				}

			if(_feedImageRecipient!=null)
				_feedImageRecipient.Image = _newsfeed.Image;
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// RssTreeView
			// 
			this.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.RssTreeView_AfterSelect);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// An empty category maps to the "(no category)" root. Roots are keyed by name, so each
		/// category gets only one root node.
		/// </summary>
		private TreeNode AddorFindCategory(string category)
		{
			if(category=="")
				category = "(no category)";
			if(!this.Nodes.ContainsKey(category))
				return this.Nodes.Add(category, category);
			else
				return this.Nodes[category];
		}

		#region RichTextBox Article Display
		/// <summary>
		/// Lets callers pass unset recipients without checking them.
		/// </summary>
		private void SetControlText(Control control, string text)
		{
			if(control!=null)
				control.Text = text;
		}
      


		/// <summary>
		/// Every text recipient is cleared first, so selecting a category leaves them blank; the
		/// enclosure recipient is not cleared. The preview time is reset on every selection.
		/// </summary>
		private void RssTreeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			SetControlText(_titleRecipient, "");
			SetControlText(_descriptionRecipient, "");
			SetControlText(_linkRecipient, "");
			SetControlText(_authorRecipient, "");
			SetControlText(_dateRecipient, "");
			SetControlText(_idRecipient, "");
			SetControlText(_commentRecipient, "");
			SetControlText(_commentReadRecipient, "");
				
			if(e.Node!=null)
			{
				//test to make sure we are at an article, not a category
				if(e.Node.Tag!=null)
				{
					SetControlText(_titleRecipient, ((INewsArticle)e.Node.Tag).Title);
					SetControlText(_descriptionRecipient, ((INewsArticle)e.Node.Tag).Description);
					SetControlText(_linkRecipient, ((INewsArticle)e.Node.Tag).Link);
					SetControlText(_authorRecipient, ((INewsArticle)e.Node.Tag).Author);
					SetControlText(_dateRecipient, ((INewsArticle)e.Node.Tag).PublicationDate.ToLongDateString());
					SetControlText(_idRecipient, ((INewsArticle)e.Node.Tag).ID);
					SetControlText(_commentRecipient, ((INewsArticle)e.Node.Tag).wfwCommentsURL);
					SetControlText(_commentReadRecipient, ((INewsArticle)e.Node.Tag).wfwCommentRssURL);

					if(_enclosureRecipient != null)
						_enclosureRecipient.DataSource = ((INewsArticle)e.Node.Tag).EnclosureList;
				}					
			}
			_articlePreviewedAt = System.DateTime.Now;
		}

		/// <summary>
		/// Time when the current node was selected, compared in BeforeSelect.
		/// </summary>
		private DateTime _articlePreviewedAt = DateTime.Now;
		private void RssTreeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
		{
			if(SelectedArticle!=null)
			{
				DateTime now = System.DateTime.Now;
				// This runs as the selection leaves the current article. An article selected at
				// t=0 and left at t=7 seconds is 7 s > 5 s and is marked read; leaving it at t=3
				// keeps it unread.
				if(now - _articlePreviewedAt > new System.TimeSpan(0, 0, 5))//5 seconds is enough to say I have, in fact, read it
					SelectedArticle.IsRead = true;
			}
		}

		/// <summary>
		/// Label is null when the edit made no change. For an article node, the new label becomes
		/// the title.
		/// </summary>
		private void RssTreeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			if(!e.CancelEdit && e.Label != null)
			{
				if(e.Node.Tag!=null)
				{
					INewsArticle a = (INewsArticle)e.Node.Tag;
					a.Title = e.Label;
				}
				else
					if(e.Node.Text != "(no category)") //true if renaming a category
				{
					//change the category of every node under this node
					ArrayList al = new ArrayList();
					foreach(TreeNode t in e.Node.Nodes)
						al.Add(t.Tag);

					foreach(INewsArticle a in al)
						a.Category = e.Label;
				}
				else
				{
					// Renaming "(no category)" changes no article, so the rebuild puts the
					// original label back.
					RefreshData();
				}
			}

		}
		#endregion


		/// <summary>
		/// Matches the feed by title and the article by its key, then recolours the first node
		/// found: black when read, blue when unread.
		/// </summary>
		private void Instance_IsReadChanged(string feedTitle, string title, bool isRead)
		{
			if(_newsfeed!=null)
				if(feedTitle == _newsfeed.Title)
					if(_newsfeed.Articles.ContainsKey(title))
					{
						TreeNode[] tn = Nodes.Find(title, true);
						if(tn.Length>0)
						{
							tn[0].ForeColor = isRead ? System.Drawing.Color.Black : System.Drawing.Color.Blue;
						}
					}
		}

		protected override void Dispose(bool disposing)
		{
			// Detaches from the shared instance, which would otherwise keep a reference to this
			// control and keep calling it after disposal.
			NewsFeeds.Instance.IsReadChanged -= new NewsFeeds.IsReadChangedHandler(Instance_IsReadChanged);
			base.Dispose(disposing);
		}

		private void RssTreeView_KeyDown(object sender, KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				// F2 starts an in-place label edit, which AfterLabelEdit then applies. BeginEdit
				// requires the tree's LabelEdit property to be true.
				case Keys.F2:
					if(this.SelectedNode!=null)
					{
						this.SelectedNode.BeginEdit();
					}
					break;
			}
		}




	}
}
