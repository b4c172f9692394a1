/*
 * Builds the tray-menu entries for one news feed and handles the clicks on them. MakeArticleItems
 * returns a top-level list: a mark-all-read entry, optional purchase and advert entries, then the
 * articles, placed in category submenus when asked. Each article gets a submenu with comment
 * links, its wrapped description and its enclosures. The click handlers find the article again,
 * either through an item's Tag or by using the owner item's title as the key into the feed's
 * Articles. Reads are recorded through NewsFeeds.Instance.MarkRead, and every ArticleChanged from
 * the feed is passed on as FeedChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace Calritia.RSS.Controls
{
	/// <summary>
	/// RSS Articles. An editable and enumerable collection of <see cref="RssArticle"/>.
	/// </summary>
	/// <remarks>Actions here are done by using the <see cref="Calritia.RSS.INewsFeed"/> interface</remarks>
	internal class RssArticleCollection
	{
		/// <summary>
		/// Event specifies that the feed has changed.
		/// </summary>
		public event EventHandler FeedChanged; 

		#region Members

		private readonly INewsFeed _newsfeed;
		#endregion

		#region Constructors
		/// <summary>
		/// Construct empty RssArticle collection to the given news feed
		/// </summary>
		/// <param name="feed">the News feed</param>
		public RssArticleCollection(INewsFeed feed)
		{
			_newsfeed = feed;
			// The subscription is made once here, so any change to any article of this feed raises
			// FeedChanged with this collection as the sender.
			_newsfeed.ArticleChanged += new ArticleChangedHandler(_newsfeed_ArticleChanged);
		}

		private void _newsfeed_ArticleChanged(INewsFeed sender, INewsArticle article)
		{
			// When no handler is attached the event is null, so the notification is skipped.
			if (FeedChanged != null)
				FeedChanged(this, new EventArgs());
		}
		#endregion

		/// <summary>
		/// One timestamp is shared by every article item. It is set when any submenu opens and read
		/// when a submenu closes.
		/// </summary>
		DateTime _articlePreviewedAt = new DateTime();

		internal ToolStripItem[] MakeArticleItems(bool categorise)
		{
			var items = new List<ToolStripItem>();
			items.Add(new ToolStripMenuItem("&Mark All Read", Properties.Resources.tick, new EventHandler(MarkAllRead_Click)));
			// The purchase entry appears only for feeds that are not Registered, and never when
			// RESTRICTION_APP has the excluded value.
			if (_newsfeed.RegistrationStatus != REGISTRATION_STATUS.Registered && NewsFeeds.RESTRICTION_APP != "FeedTray")
				items.Add(new ToolStripMenuItem("&Purchase Calritia " + NewsFeeds.RESTRICTION_APP, null, new EventHandler(Purchase_Click)));

			items.Add(new ToolStripSeparator());

			if ((MonthlyAdvert.FixedAdvert != null) && (NewsFeeds.RESTRICTION_APP != "FeedTray"))
			{
				items.Add(AddAdvert(MonthlyAdvert.FixedAdvert));
				if (_newsfeed.RegistrationStatus != REGISTRATION_STATUS.Registered)
					items.Add(AddAdvert(MonthlyAdvert.RestrictedAdvert));
				items.Add(new ToolStripSeparator());
			}

			// The lock is held for the whole enumeration, so code that locks the same dictionary
			// cannot change it while items are being built.
			lock (_newsfeed.Articles) //lock whole loop
			{
				foreach (var article in _newsfeed.Articles.Values)
				{
					if (categorise && article.Categories.Count > 0)
					{
						foreach (var cat in article.Categories)
						{
							// A fresh item is built for each category, because one ToolStripItem
							// can belong to only one menu at a time. An article with categories A
							// and B therefore appears twice.
							var item = MakeArticleItem(article);
							// An empty category name gives null, so that copy goes to the top
							// level instead of a submenu.
							var cat_item = FindOrCreateCategory(items, cat);
							if (cat_item != null)
								cat_item.DropDownItems.Add(item);
							else
								items.Add(item);
						}
					}
					else
					{
						ToolStripMenuItem item = MakeArticleItem(article);
						items.Add(item);
					}
				}
				// The notice is added only when the feed holds exactly ten articles and is not
				// Registered.
				if (_newsfeed.Articles.Count == 10 && _newsfeed.RegistrationStatus != REGISTRATION_STATUS.Registered)
				{
					string newsNotice = @"Only 10 articles are displayed in the unlicensed version. Please click to purchase";
					var item_more = new ToolStripMenuItem(newsNotice);
					item_more.Click += new EventHandler(Purchase_Click);
					item_more.Image = Calritia.RSS.Controls.Properties.Resources.smallLogo;
					items.Add(item_more);
				}
			}

			// The array is stored in a field as well as returned to the caller.
			_lastMadeArticles = items.ToArray();
			return _lastMadeArticles;
		}
		ToolStripItem[] _lastMadeArticles;

		private ToolStripMenuItem MakeArticleItem(INewsArticle article)
		{
			var item = new ToolStripMenuItem(article.Title);
			item.DropDownOpened += new EventHandler(item_DropDownOpened);
			item.DropDownClosed += new EventHandler(item_DropDownClosed);

			if (article.IsRead)
				item.Font = new Font(item.Font, FontStyle.Regular);
			else
				item.Font = new Font(item.Font, FontStyle.Bold);

			// The comment entries are added only when the matching URL is non-empty. Their Tag
			// carries the article to the click handler.
			if (article.wfwCommentsURL != "")
			{
				var add_comment = (ToolStripMenuItem)item.DropDownItems.Add("Read / Make Comments");
				add_comment.Tag = article;
				add_comment.Click += new EventHandler(commentMenu_Click);
			}
			if (article.CommentsURL != "")
			{
				var add_comment = (ToolStripMenuItem)item.DropDownItems.Add("Comments Page");
				add_comment.Tag = article;
				add_comment.Click += new EventHandler(commentPageMenu_Click);
			}

			// The description is wrapped at 200 characters so one long line does not stretch the
			// menu. Clicking it opens the article link.
			var splitDesc = SplitContentLength(article.Description, 200);
			var item_desc = item.DropDownItems.Add(splitDesc, article.Image, new EventHandler(Item_Click));
			item_desc.Font = new Font(item_desc.Font, FontStyle.Regular);
			foreach (var enclosure in article.Enclosures.Values)
			{
				// An enclosure whose URL equals the article's ImageURL becomes the item's icon.
				// Every other enclosure gets a submenu entry showing the file name from its URL.
				if (article.ImageURL != enclosure.URL)
				{
					var module_item = item.DropDownItems.Add(System.IO.Path.GetFileName(enclosure.URL), null, new EventHandler(Enclosure_Click));
				}
				else
				{
					item.Image = article.Image;
				}
			}
			return item;
		}

		private void commentMenu_Click(object sender, EventArgs e)
		{
			var comment_item = (ToolStripMenuItem)sender;
			var article = (INewsArticle)comment_item.Tag;
			var commentForm = new CommentsForm(article);
			// ShowDialog blocks until the form closes, and the form is disposed right after.
			commentForm.ShowDialog(); //no follow on actions necessary
			commentForm.Dispose();
		}

		private void commentPageMenu_Click(object sender, EventArgs e)
		{
			try
			{
				var comment_item = (ToolStripMenuItem)sender;
				var article = (INewsArticle)comment_item.Tag;
				if (IsWebUrl(article.CommentsURL))
					Process.Start(article.CommentsURL);
			}
			catch (System.Exception)
			{
				// problem opening application
			}
		}

		/// <summary>
		/// Splits description text to chunks less than a given length and return as one long string
		/// Also splits where newlines (\n) are found in the string
		/// </summary>
		/// <param name="txt"></param>
		/// <param name="len"></param>
		/// <returns></returns>
		private string SplitContentLength(string txt, int len)
		{
			// Example with len 200 and 250 characters of text, no newline, and the last space at
			// or before index 200 at index 180: the first line keeps characters 0 to 179, the
			// space is dropped, and the 69 characters left are returned unchanged.
			if (txt.Length > len)
			{
				int lineBreak = txt.IndexOf('\n');
				// A newline at or before index len splits the text there first. A newline further
				// on is handled by a later recursive call.
				if (lineBreak != -1 && lineBreak <= len)
				{
					return txt.Substring(0, lineBreak) + "\n" + SplitContentLength(txt.Substring(lineBreak + 1), len);
				}
				int spcFound = txt.LastIndexOf(' ', len);
				// A space at index 0 does not count, so text with no usable space is cut hard at
				// len characters.
				if (spcFound > 0)
					return txt.Substring(0, spcFound) + "\n" + SplitContentLength(txt.Substring(spcFound + 1), len);
				else
					return txt.Substring(0, len) + "\n" + SplitContentLength(txt.Substring(len), len);
			}
			return txt;
		}

		private ToolStripMenuItem AddAdvert(INewsArticle article)
		{
			var advert = new ToolStripMenuItem(article.Title, article.Image);
			advert.ToolTipText = article.Author;
			var link = (ToolStripMenuItem)advert.DropDownItems.Add(article.Description);
			link.Click += new EventHandler(ad_Click);
			link.Tag = article;
			advert.Font = new Font(advert.Font, FontStyle.Regular);
			// The link font is built from the advert's font, which has already been set to
			// Regular.
			link.Font = new Font(advert.Font, FontStyle.Regular);

			return advert;
		}

		/// <summary>
		/// The search compares the category with the displayed text of every top-level item. A new
		/// category is appended at the end, in bold when it still holds unread articles.
		/// </summary>
		private ToolStripMenuItem FindOrCreateCategory(IList<ToolStripItem> items, string category)
		{
			if (category == "")
				return null;
			foreach (ToolStripItem item in items)
			{
				if (item.Text == category)
				{
					return (ToolStripMenuItem)item;
				}
			}
			var catItem = new ToolStripMenuItem(category, null, null, category);
			if (_newsfeed.NumberUnreadArticlesInCategory(category) > 0)
			{
				catItem.Font = new Font(catItem.Font, FontStyle.Bold);
			}
			else
			{
				catItem.Font = new Font(catItem.Font, FontStyle.Regular);
			}
			items.Add(catItem);
			return catItem;
		}

		private void Item_Click(object sender, EventArgs e)
		{
			try
			{
				//open site Link first
				ToolStripMenuItem item = (ToolStripMenuItem)sender;
				// The description entry's owner is the article item, and that item's text is the
				// title used as the key in Articles.
				string title = item.OwnerItem.Text;
                Calritia.RSS.NewsFeeds.Instance.MarkRead(_newsfeed.Title, title, true);
				INewsArticle article = _newsfeed.Articles[title];
				if (IsWebUrl(article.Link))
					Process.Start(article.Link);
			}
			catch (System.Exception)
			{
			}
		}

		private void item_DropDownClosed(object sender, EventArgs e)
		{
			// An article counts as read only if its submenu stayed open for more than two seconds.
			// For example, opening it and closing it three seconds later marks it read, while
			// closing it after one second does not.
			if (DateTime.Now - _articlePreviewedAt > new TimeSpan(0, 0, 2))
			{
				ToolStripMenuItem item = (ToolStripMenuItem)sender;
				NewsFeeds.Instance.MarkRead(_newsfeed.Title, item.Text, true);
			}
		}

		private void item_DropDownOpened(object sender, EventArgs e)
		{
			_articlePreviewedAt = DateTime.Now;
		}

		private void Comment_Click(object sender, EventArgs e)
		{
			try
			{
				var item = (ToolStripItem)sender;
				// The sender's Tag holds a text box, and that text box's Tag holds the article.
				// Any failure to post the comment is shown in a message box.
				var tb = (ToolStripTextBox)item.Tag;
				var article = (INewsArticle)tb.Tag;
                article.MakeWfwComment(tb.Text, NewsFeeds.Instance.RegisteredEmail);
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex.Message, "Calritia");
			}
		}

		private void Enclosure_Click(object sender, EventArgs e)
		{
			try
			{
				ToolStripMenuItem item = (ToolStripMenuItem)sender;
				string title = item.OwnerItem.Text;
				Calritia.RSS.NewsFeeds.Instance.MarkRead(_newsfeed.Title, title, true);
				INewsArticle article = _newsfeed.Articles[title];
				string enclText = item.Text;
				foreach (INewsEnclosure encl in article.Enclosures.Values)
				{
					// The entry's text is the file name taken from the enclosure URL. The first
					// enclosure whose URL ends with that text is opened.
					if (encl.URL.EndsWith(enclText))
					{
						if (IsWebUrl(encl.URL))
							Process.Start(encl.URL);
						break;
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		private void ad_Click(object sender, EventArgs e)
		{
			try
			{
				ToolStripMenuItem item = (ToolStripMenuItem)sender;
				var article = (INewsArticle)item.Tag;
				if (IsWebUrl(article.Link))
					Process.Start(article.Link);
			}
			catch (System.Exception)
			{
			}
		}

		private void MarkAllRead_Click(object sender, EventArgs e)
		{
			// Each article is marked through the shared NewsFeeds instance, using the feed title
			// and the article title.
			foreach (string title in _newsfeed.Articles.Keys)
			{
				NewsFeeds.Instance.MarkRead(_newsfeed.Title, title, true);
			}
		}

		private void Purchase_Click(object sender, EventArgs e)
		{
            Process.Start(@"http://www.calritia.com/purchase.html");
		}

		private static bool IsWebUrl(string url)
		{
			Uri uri;
			// Only absolute http or https addresses pass. Local paths and other schemes are never
			// handed to Process.Start.
			return Uri.TryCreate(url, UriKind.Absolute, out uri)
				&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
		}
	}
}
