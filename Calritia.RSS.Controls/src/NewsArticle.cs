/*
 * Wraps one RSS item element of a feed's XmlDocument and reads and writes its fields in place.
 * Most getters return an empty string, today's date or an empty collection when the element or
 * child is missing. Most setters change only a child that already exists, while ID, the wfw links
 * and comments create theirs. Enclosures are rebuilt from the XML on every access, and the
 * constructor starts fetching the first small image enclosure. Read state goes through NewsFeeds
 * by feed title and article title, and comment features use WebClient synchronously.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Web;
using System.Net.Mail;
using System.Diagnostics;
using System.Net;
using System.IO;

namespace Calritia.RSS {
	internal class NewsArticle:INewsArticle {
		internal readonly NewsFeed _containgFeed;
		internal readonly XmlElement _element;
		
		public event EventHandler TitleChanged;
		internal readonly XmlNamespaceManager _nsMgr = null;

		public NewsArticle(XmlElement articleElement, NewsFeed containingFeed) {
			_containgFeed = containingFeed;
			if (containingFeed != null) {
				// The feed's namespace manager supplies the itunes and wfw prefixes used by
				// Description and the comment properties. With no feed, it stays null.
				_nsMgr = containingFeed._nsMgr;
			}
			_element = articleElement; 
			// _image is created by its field initializer, which runs before this body. Only the
			// first image enclosure under 500000 bytes is fetched, and an enclosure whose check
			// throws is skipped.
			foreach (INewsEnclosure enc in this.Enclosures.Values) {
				try {
					if (enc.MediaType.StartsWith("image") && enc.Size < 500000) {
						_image.ObjectRetrieved += new EventHandler(_image_ObjectRetrieved);
						_image.Retrieve(enc.URL);
						break;
					}
				} catch (Exception) {
				}
			}
		}

		string FeedTitle {
			get {
				if (_element == null) {
					return "";
				} else {
					// Apostrophes become backticks, as in Title. The result is the feed key passed
					// to NewsFeeds for read state.
					XmlNode titleNode = _element.OwnerDocument.DocumentElement.SelectSingleNode("//channel/title");
					if (titleNode != null) {
						return titleNode.InnerText.Replace("'", "`");
					} else return "";
				}
			}
		}

		public override string ToString() {
			return this.Title;
		}
		#region INewsArticle Members

		public string Title {
			get {
				if (_element == null) {
					return "";
				} else {
					XmlNode title = _element.SelectSingleNode("title");
					if (title != null) {
						// Apostrophes become backticks, then surrounding space is trimmed and HTML
						// entities are decoded, so an InnerText of "Tom's &eacute; " reads "Tom`s
						// é".
						string s = title.InnerText.Replace("'", "`").Trim();
						s = HttpUtility.HtmlDecode(s);
						return s;
					} else return "";

				}

			}
			set {
				if (_element != null) {
					XmlNode title = _element.SelectSingleNode("title");
					if (title != null) {
						// The setter stores the value unchanged, without the getter's changes, and
						// raises TitleChanged only when a title element exists.
						title.InnerText = value;
						if (this.TitleChanged != null)
							this.TitleChanged(this, new EventArgs());
					}
				}
			}
		}



		public string Description {
			get {
				if (_element == null) {
					return "";
				} else {
					string d = "";
					if (_element.SelectSingleNode("description") != null) {
						try {
							// If StripHTML throws, d still holds the raw description text, and
							// that is what is returned.
							d = _element.SelectSingleNode("description").InnerText;
							d = StripHTML(d);
						} catch (Exception exc) {
							Debugger.WriteLine(exc.Message);
							Debugger.WriteLine(d);
						}

					} else {
						try {
							// itunes:summary is used only when there is no description element. A
							// missing or unknown prefix throws and leaves d empty, which then
							// becomes "(No Description)".
							XmlElement summaryNode = (XmlElement)_element.SelectSingleNode("itunes:summary", _nsMgr);
							if (summaryNode != null) {
								d = summaryNode.InnerText;
							}
						} catch (Exception) {
						}
					}
					if (d == "") {
						d = "(No Description)";
					}
					return d;
				}
			}
			set {
				if (_element != null) {
					XmlNode description = _element.SelectSingleNode("description");
					if (description != null) {
						description.InnerText = value;
					}
				}
			}
		}

		public string Author {
			get {
				if (_element == null) {
					return "";
				} else {
					XmlNode author = _element.SelectSingleNode("author");
					if (author != null) {
						return author.InnerText;
					} else return "";
				}
			}
			set {
				if (_element != null) {
					XmlNode author = _element.SelectSingleNode("author");
					if (author != null) {
						author.InnerText = value;
					}
				}
			}
		}

		public string Category {
			get {
				if (_element == null) {
					return "";
				} else {
					XmlNode category = _element.SelectSingleNode("category");
					if (category != null) {
						return category.InnerText.Replace("'", "`");
					} else return "";
				}
			}
			set {
				if (_element != null) {
					XmlNode category = _element.SelectSingleNode("category");
					if (category != null) {
						category.InnerText = value;
					}
				}
			}
		}

		public List<string> Categories {
			get {
				List<string> cats = new List<string>();
				if (_element != null) {
					foreach (XmlNode catNode in _element.SelectNodes("category")) {
						string catText = catNode.InnerText;
						// Text holding several ';'-separated names adds each name as it is;
						// otherwise the whole text is added. So "a;b" gives "a" and "b", while
						// "a;" gives "a;".
						string[] cs = catText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
						if (cs.Length > 1) {
							foreach (string c in cs) {
								cats.Add(c);
							}
						} else {
							cats.Add(catText);
						}
					}
				}
				return cats;
			}
		}

		public string Link {
			get {
				if (_element == null) {
					return "";
				} else {
					XmlNode link = _element.SelectSingleNode("link");
					if (link != null) {
						return link.InnerText;
					} else return "";
				}
			}
			set {
				if (_element != null) {
					XmlNode link = _element.SelectSingleNode("link");
					if (link != null) {
						link.InnerText = value;
					}
				}
			}
		}

		public DateTime PublicationDate {
			get {
				if (_element == null) {
					return DateTime.Today;
				} else {
					XmlNode pubDateNode = _element.SelectSingleNode("pubDate");
					if (pubDateNode == null) {
						return DateTime.Today;
					}
					string pd = pubDateNode.InnerText;
					try {
						// DateTime.Parse uses the current culture. Any failure falls back to
						// today's date at midnight.
						return DateTime.Parse(pd);
					} catch (Exception) {
					}
					return DateTime.Today;
				}
			}
			set {
				if (_element != null) {
					XmlNode pubDate = _element.SelectSingleNode("pubDate");
					if (pubDate != null) {
						// The written date has no time zone, and its day and month names come from
						// the current culture.
						pubDate.InnerText = value.ToString("ddd, dd MMM yyyy HH:mm:ss");
					}
				}
			}
		}

		public string ID {
			get {
				if (_element == null) {
					return "";
				} else {
					XmlNode guid = _element.SelectSingleNode("guid");
					if (guid != null) {
						return guid.InnerText;
					} else return "";
				}
			}
			set {
				if (_element != null) {
					XmlNode guid = _element.SelectSingleNode("guid");
					// Unlike most other setters, a missing guid element is created and appended.
					if (guid == null) {
						guid = _element.OwnerDocument.CreateElement("guid");
						_element.AppendChild(guid);
					}
					guid.InnerText = value;

				}
			}
		}

		AsyncImage _image = new AsyncImage();

		public Image Image {
			get {
				if (_element == null)
					return null;
				return _image.Image;
			}
			set {
			}
		}

		public string ImageURL {
			get {
				return _image.URL;
			}
		}
		#endregion

		#region INewsArticle Members


		public IDictionary<string, INewsEnclosure> Enclosures {
			get {
				if (_element == null) {
					return new Dictionary<string, INewsEnclosure>();
				} else {
					Dictionary<string, INewsEnclosure> dict = new Dictionary<string, INewsEnclosure>();
					foreach (XmlElement elem in _element.SelectNodes("enclosure")) {
						INewsEnclosure enc = new NewsEnclosure(elem);
						// Keys are enclosure URLs, so two enclosures with the same URL leave only
						// the later one.
						dict[enc.URL] = enc;
					}
					return dict;
				}
			}
		}
		public IList<INewsEnclosure> EnclosureList {
			get {
				return new List<INewsEnclosure>(this.Enclosures.Values);
			}
		}


		public INewsEnclosure AddEnclosureFromFile(string filename, string webFolder, string mimeType) {
			UriBuilder b = new UriBuilder(webFolder);
			b.Path = b.Path.TrimEnd('/') + "/" + Path.GetFileName(filename);
			return AddEnclosure(b.Uri.ToString(), mimeType, File.ReadAllBytes(filename).Length);
		}

		public INewsEnclosure AddEnclosure(string url, string mimeType, int sizeBytes) {
			XmlElement enclosure = _element.OwnerDocument.CreateElement("enclosure");
			enclosure.SetAttribute("url", url);
			// A size of zero or less, or an empty MIME type, leaves that attribute out. The new
			// element goes after the item's existing children.
			if (sizeBytes > 0) {
				enclosure.SetAttribute("length", sizeBytes.ToString());
			}
			if (mimeType != "") {
				enclosure.SetAttribute("type", mimeType);
			}
			_element.AppendChild(enclosure);
			return new NewsEnclosure(enclosure);
		}
		public void RemoveEnclosure(string url) {
			XmlNode remove = null;
			// Only the first enclosure whose url attribute exactly equals the argument is removed;
			// if none matches, nothing changes.
			foreach (XmlElement enc in _element.SelectNodes("enclosure")) {
				if (enc.GetAttribute("url") == url) {
					remove = enc;
					break;
				}
			}
			if (remove != null) {
				_element.RemoveChild(remove);
			}
		}
		#endregion


		#region INewsArticle Members

		public bool IsRead {
			get {
				if (_element == null) return false;
				return NewsFeeds.Instance.IsRead(FeedTitle, this.Title);
			}
			set {
				NewsFeeds.Instance.MarkRead(FeedTitle, Title, value);
			}
		}

		#endregion

		#region INewsArticle Members


		public string wfwCommentsURL {
			get {
				try {
					// Any exception, such as a null namespace manager or no wfw prefix in it,
					// yields an empty string.
					XmlElement wfwCommentSection = (XmlElement)_element.SelectSingleNode("wfw:comment", _nsMgr);
					if (wfwCommentSection != null) {
						return wfwCommentSection.InnerText;
					}
				} catch (Exception) {
				}
				return "";
			}
			set {
				if (_element != null) {
					XmlNode wfwCommentSection = _element.SelectSingleNode("wfw:comment", _nsMgr);
					if (wfwCommentSection == null) {
						// A missing element is created in the wfw namespace, and the prefix is
						// declared on the root so the saved XML keeps it.
						_element.OwnerDocument.DocumentElement.SetAttribute("xmlns:wfw", _nsMgr.LookupNamespace("wfw"));
						wfwCommentSection = _element.OwnerDocument.CreateElement("wfw", "comment", _nsMgr.LookupNamespace("wfw"));
						_element.AppendChild(wfwCommentSection);
					}
					wfwCommentSection.InnerText = value;
				}
			}
		}

		public string wfwCommentRssURL {
			get {
				try {
					XmlElement wfwCommentRssSection = (XmlElement)_element.SelectSingleNode("wfw:commentRSS", _nsMgr);
					// The getter tries commentRSS and then commentRss. The setter looks for and
					// creates only commentRss.
					if (wfwCommentRssSection == null) {
						//try a less specific match 
						wfwCommentRssSection = (XmlElement)_element.SelectSingleNode("wfw:commentRss", _nsMgr);
					}
					if (wfwCommentRssSection != null) {
						return wfwCommentRssSection.InnerText;
					}
				} catch (Exception) {
				}
				return "";

			}
			set {
				if (_element != null) {
					XmlNode wfwCommentRssSection = _element.SelectSingleNode("wfw:commentRss", _nsMgr);
					if (wfwCommentRssSection == null) {
						_element.OwnerDocument.DocumentElement.SetAttribute("xmlns:wfw", _nsMgr.LookupNamespace("wfw"));
						wfwCommentRssSection = _element.OwnerDocument.CreateElement("wfw", "commentRss", _nsMgr.LookupNamespace("wfw"));
						_element.AppendChild(wfwCommentRssSection);
					}
					wfwCommentRssSection.InnerText = value;
				}

			}
		}



		public string CommentsURL {
			get {
				try {
					XmlElement wfwCommentSection = (XmlElement)_element.SelectSingleNode("comments", _nsMgr);
					if (wfwCommentSection == null) {
						wfwCommentSection = (XmlElement)_element.SelectSingleNode("comments", _nsMgr);
					}
					if (wfwCommentSection != null) {
						return wfwCommentSection.InnerText;
					}
				} catch (Exception) {
				}
				return "";
			}
			set {
				if (_element != null) {
					XmlNode wfwCommentSection = _element.SelectSingleNode("comments", _nsMgr);
					if (wfwCommentSection == null) {
						wfwCommentSection = _element.OwnerDocument.CreateElement("comments");
						_element.AppendChild(wfwCommentSection);
					}
					wfwCommentSection.InnerText = value;
				}
			}
		}

		public void MakeWfwComment(string comment, string emailFrom) {
			try {
				// The constructor throws on a malformed address, and that is turned into an
				// ApplicationException asking for a valid email.
				MailAddress email = new MailAddress(emailFrom);

			} catch (Exception) {
				throw new ApplicationException("You must set a valid email address in the options before you can make comments");
			}
			// With no wfw comment link, nothing is posted and no error is raised.
			if (wfwCommentsURL != "") {

				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<?xml version=\"1.0\" encoding='utf-8'?><item>" +
					"  <title></title>" +
					"  <author></author>" +
					"  <link></link>" +
					"  <description></description>" +
					"</item> ");

				doc.SelectSingleNode("//title").InnerText = this.Title;
				doc.SelectSingleNode("//author").InnerText = emailFrom;
				// The item carries the article title, the sender's email as author, the feed URL
				// as link and the comment as description. It is posted as UTF-8, and the reply is
				// only written out.
				doc.SelectSingleNode("//link").InnerText = _containgFeed.URL;
				XmlNode desc = doc.SelectSingleNode("//description");
				desc.InnerText = comment;
				WebClient theOne = new WebClient();

				byte[] response = theOne.UploadData(wfwCommentsURL, "POST", Encoding.UTF8.GetBytes(doc.OuterXml));
				string respString = Encoding.UTF8.GetString(response);
				Debugger.WriteLine(respString);
			}
		}

		public List<COMMENT> wfwComments {
			get {
				// Each access downloads the comment feed again and replaces the list. A failed
				// download or parse returns the items read so far, and an item whose COMMENT
				// constructor throws is skipped.
				_wfwComments = new List<COMMENT>();
				try {
					WebClient client = new WebClient();
					byte[] resp = client.DownloadData(wfwCommentRssURL);
					string sResp = Encoding.UTF8.GetString(resp);
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.LoadXml(sResp.Trim());
					foreach (XmlElement node in doc.SelectNodes("//item")) {
						try {
							_wfwComments.Add(new COMMENT(node));
						} catch (Exception) {
						}
					}
				} catch (Exception) {
				}
				return _wfwComments;
			}

		}

		private List<Calritia.RSS.COMMENT> _wfwComments;

		#endregion

		#region Helper fns

		internal static string StripHTML(string html) {
			// A space is put between adjacent tags so their texts stay apart. Splitting on '<' and
			// '>' leaves the text outside tags at even indices, so "<b>a</b><i>b</i>" gives "a b".
			html = html.Replace("><", "> <");
			string[] s = html.Split(new char[] { '<', '>' });
			string content = "";
			for (int i = 0; i < s.Length; i = i + 2) {
				if (i <= s.Length - 1) {
					content = content + s[i];
				}
			}
			return ContentDecode(content);
		}

		internal static string ContentDecode(string content) {
			// Named entities are mapped to plain characters, with quotes becoming backticks or
			// straight double quotes.
			content = content.Replace("&quot;", "`");
			content = content.Replace("&rsquo;", "`");
			content = content.Replace("&lsquo;", "`");
			content = content.Replace("&ldquo;", "\"");
			content = content.Replace("&rdquo;", "\"");
			content = content.Replace("&nbsp;", " ");
			content = content.Replace("&mdash;", "-");

			//convert encoded utf 32 strings
			int idx = content.IndexOf('&');
			while (idx >= 0) {
				if (idx + 1 < content.Length && content[idx + 1] == '#') {
					int idx2 = content.IndexOf(';', idx);
					// A numeric entity is decoded only when its ';' lies under 10 characters after
					// the '&'. "&#233;" gives é and "&#x41;" gives A, and Replace changes every
					// copy of that entity at once. A number that does not parse makes the method
					// throw.
					if (idx2 > idx && (idx2 - idx) < 10) {
						string encoded = content.Substring(idx + 2, idx2 - idx - 2);
						int ucode32 = encoded.StartsWith("x") || encoded.StartsWith("X") ? int.Parse(encoded.Substring(1), System.Globalization.NumberStyles.HexNumber) : int.Parse(encoded);
						string res = Char.ConvertFromUtf32(ucode32);
						content = content.Replace("&#" + encoded + ";", res);
					}
				}
				idx = content.IndexOf('&', idx + 1);
			}
			return content;
		}

		#endregion

		#region Image retrieved
		void _image_ObjectRetrieved(object sender, EventArgs e) {
		}
		#endregion
	}
}
