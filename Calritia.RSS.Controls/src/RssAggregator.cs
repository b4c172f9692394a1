namespace Calritia.RSS
{
	using System;
	using System.Collections;
	using System.Xml;
	using System.IO;
	using System.Net;
	using System.Drawing;
	using System.Threading;
	using System.Text;
	using System.Runtime.CompilerServices;
	using Microsoft.Win32;

	/// <summary>
	/// RSS http aggregator.
	/// </summary>
	internal sealed class RssAggregator : RssType, IRssAggregator 
	{
		#region fields
		private StatusChangedHandler _status_changed;
		public event StatusChangedHandler StatusChanged 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {_status_changed += value;} 
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {_status_changed -= value;}
		}

		private REQUEST_STATUS _status = REQUEST_STATUS.NoURL;
		private readonly string _url;
		private Image _image = null;
		private XmlDocument doc;
		private XmlNamespaceManager nsMgr;
		private WebRequest request;
		private WebRequest imageRequest;
		/// <summary>
		///  Set to <see langword="true"/> to replace Atom feeds with the unlicensed notice. 
		///  Used to support licence conditions.
		///  </summary>
		private bool _isRestricted = false;
		public const string ABOUT = "About Calritia Rss Aggregator";
		private RssType me;
		#endregion fields

		#region constructors

		public RssAggregator(string url)
		{
			_url = url;
			status = REQUEST_STATUS.NotUpdated;
			// add the url to the registry as a sub key if not already there.
			if (Array.IndexOf(RssUtils.Feeds, url) < 0)
				RssUtils.RssKey.CreateSubKey(url);
			// defauld channel type is RSS2
			me = new Rss2Type();
		}

		private RssAggregator(string url, string body)
		{
			_url = url;
			doc = new XmlDocument();
			doc.XmlResolver = null;
			// External entities and DTDs are never resolved while parsing the supplied body, so
			// loading it makes no network or file access.
			doc.LoadXml(body);
			status = REQUEST_STATUS.Ready;
		}

		#endregion constructors

		#region methods

		public void Update()
		{
			doc = new XmlDocument();
			doc.XmlResolver = null;
			// Until the response arrives the document is an empty feed root, so the list
			// properties return nothing instead of failing on a null document.
			doc.LoadXml("<" + me.FEED_ELEMENT + "/>");
			request = WebRequest.Create(_url);
			// The callback runs on a thread-pool thread, so StatusChanged handlers may be raised
			// off the UI thread and must marshal back themselves.
			request.BeginGetResponse (new AsyncCallback(Request_Updated), this);
			// Set after BeginGetResponse returns; a very fast response could reach Ready or Error
			// first and then be overwritten with Fetching.
			status = REQUEST_STATUS.Fetching;
		}

		#endregion methods

		#region properties
		public string URL 
		{
			get {return _url;}
		}

		public string ChannelTitle 
		{
			get 
			{
				if (doc == null) return "Not Read Yet"; 
				try
				{
					// A missing title node throws NullReferenceException, which falls back to the
					// description.
					return doc.DocumentElement.SelectSingleNode (me.TITLE_PATH, nsMgr).InnerText;
				}
				catch (Exception) {return ChannelDescription;}
			}
		}

		public string ChannelDescription
		{
			get 
			{
				if (doc == null) return "Not Read yet"; 
				try
				{
					return doc.DocumentElement.SelectSingleNode (me.DESCRIPTION_PATH, nsMgr).InnerText;
				}
				catch (Exception) {return "";}
			}
		}

		public string[] Categories 
		{
			get 
			{
				if (doc == null) return new string[0];

				ArrayList list = new ArrayList();
				// The empty entry stands for "no category" and sorts first, so callers always get
				// at least one element once a document exists.
				list.Add("");
				foreach (XmlNode node in doc.DocumentElement.SelectNodes (me.CATEGORY_PATH, nsMgr))
					if (list.IndexOf (node.InnerText) < 0) list.Add (node.InnerText);

				list.Sort();
				return (string[])list.ToArray(typeof (string));
			}
		}


		public string[] UnreadCategories  // of this channel
		{
			get 
			{
				if (doc == null) return new string[0];

				ArrayList list = new ArrayList();
				list.Add("");
				XmlElement parent;
				foreach (XmlNode node in doc.DocumentElement.SelectNodes (me.CATEGORY_PATH, nsMgr))
					if (list.IndexOf (node.InnerText) < 0) 
					{
						parent = (XmlElement)node.ParentNode;
						// A category is added by its first unread item; a read item does not add it,
						// so a later unread item with the same category still can.
						if (parent.GetAttribute("IsRead") != bool.TrueString) 
							list.Add (node.InnerText);
					}

				list.Sort();
				return (string[])list.ToArray(typeof (string));
			}
		}

		/// <summary>
		///  titles in this aggregator
		/// </summary>
		public String [] Items
		{
			get 
			{
				if (doc == null) return new string[0];
				ArrayList list = new ArrayList();

				try
				{
					DateTime publishDate;
					foreach (XmlElement item in doc.DocumentElement.SelectNodes (me.ITEM_PATH, nsMgr)) 
					{
						publishDate = DateTime.Today;
						XmlNode node = item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr);
						if (node != null)
						{
							try 
							{
								publishDate = DateTime.Parse(item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr).InnerText);
							}
							catch (Exception)
							{
								// if datetime wont parse items still added to list.
							}
						}
						// Only the title is kept; the parsed date is discarded. An item with no
						// title node gives an empty title, and the list goes on.
						list.Add (itxt (item, me.ITEM_TITLE));
					}
				}
				catch (Exception) {}
				return (string[])list.ToArray(typeof (string));
			}
		}

		/// <summary>
		/// unread titles in this aggregator
		/// </summary>
		public String [] UnreadItems
		{
			get 
			{
				if (doc == null) return new string[0];
				ArrayList list = new ArrayList();

				try
				{
					DateTime publishDate;
					// An item counts as read only with IsRead="True", as in IsRead.
					foreach (XmlElement item in doc.DocumentElement.SelectNodes (me.ITEM_PATH + "[ not(@IsRead='True') ]", nsMgr)) 
					{
						publishDate = DateTime.Today;
						XmlNode node = item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr);
						if (node != null)
						{
							try 
							{
								publishDate = DateTime.Parse(item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr).InnerText);
							}
							catch (Exception) {}
						}
						list.Add (itxt (item, me.ITEM_TITLE));
					}
				}
				catch (Exception) {}
				return (string[])list.ToArray(typeof (string));
			}

		}

		/// <returns>titles in category, i.e. item.category contains cat  
		/// given category=null or an empty string, returns titles of items with no category.</returns>
		public String [] ItemsInCategory (string category)
		{
			if (doc == null) return new string[0];
			ArrayList list = new ArrayList();
			// XPathLiteral quotes the value so titles or categories with apostrophes still form a
			// valid expression.
			string xpath = me.ITEM_PATH  + "[ " + me.ITEM_CATEGORY + "=" + XPathLiteral(category) + "]"; // title 
			// A null category gets the equality form against an empty string, not the no-category
			// form; only "" selects items without a category.
			if (category == "")
				xpath = me.ITEM_PATH + "[ not(" + me.ITEM_CATEGORY + ")]"; // title 

			// The namespace manager resolves prefixed paths such as the RDF ones.
			foreach (XmlElement item in doc.DocumentElement.SelectNodes (xpath, nsMgr))
			{
				DateTime publishDate = DateTime.Today;
				XmlNode node = item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr);
				if (node != null)
				{
					try 
					{
						publishDate = DateTime.Parse(item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr).InnerText);
					}
					catch (Exception) {}
				}
				list.Add (item.SelectSingleNode (me.ITEM_TITLE).InnerText);
			}
			return (string[])list.ToArray(typeof (string));
		}

		/// <returns>titles in this aggregator and in the category</returns>
		public String [] UnreadItemsInCategory (string category)  // unread titles in this category
		{
			if (doc == null) return new string[0];
			ArrayList list = new ArrayList();

			string xpath = me.ITEM_PATH + "[ not(@IsRead='True') and " + me.ITEM_CATEGORY + "=" + XPathLiteral(category) + "]"; 
			if (category == "")
				xpath = me.ITEM_PATH + "[ not(@IsRead='True') and not(" + me.ITEM_CATEGORY + ")]"; 

			foreach (XmlElement item in doc.DocumentElement.SelectNodes (xpath, nsMgr))
			{
				DateTime publishDate = DateTime.Today;
				XmlNode node = item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr);
				if (node != null)
				{
					try 
					{
						publishDate = DateTime.Parse(item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr).InnerText);
					}
					catch (Exception) {}
				}
				list.Add (item.SelectSingleNode (me.ITEM_TITLE).InnerText);
			}
			return (string[])list.ToArray(typeof (string));
		}
		
		public IRssItem this[string title]
		{
			get 
			{
				// The about entry is answered before the document check so it works before any
				// feed is loaded.
				if (title == ABOUT) 
						return new RssItem (Image, ABOUT, 
							"Rss Aggregator Status Bar Panel Control by Calritia",
							"http://www.Calritia.example",
							DateTime.Today, "");

				if (doc == null) return null;

				XmlElement root = doc.DocumentElement;
				// When several items share a title, only the first in document order is returned.
				XmlElement item = (XmlElement)root.SelectSingleNode (me.ITEM_PATH 
					+ "[" + me.ITEM_TITLE + "=" + XPathLiteral(title) + "]", nsMgr);
				if (item == null) return null; // failure

				DateTime publishDate = DateTime.Today;
				XmlNode node = item.SelectSingleNode(me.PUBLICATION_DATE_PATH, nsMgr);
				if (node != null)
				{
					try 
					{
						publishDate = DateTime.Parse(item.SelectSingleNode (me.PUBLICATION_DATE_PATH, nsMgr).InnerText);
					}
					catch (Exception) {}
				}
				string category = "";
				XmlNode catNode = item.SelectSingleNode (me.ITEM_CATEGORY, nsMgr);
				if (catNode != null) category = catNode.InnerText;

				XmlNodeList enclList = item.SelectNodes (me.ITEM_ENCL_URL);
				string [] enclosures = new string[enclList.Count];
				for (int i = 0; i < enclList.Count; i++) enclosures[i] = enclList.Item (i).InnerText;
				return new RssItem (
					Image,
					itxt (item, me.ITEM_TITLE), 
					ixml (item, me.ITEM_DESCRIPTION), 
					itxt (item, me.ITEM_LINK), 
					publishDate, 
					category,
					enclosures
					);
				
			}
		}

		public string ImageURL
		{
			get 
			{
				if (doc == null) return "";
				XmlNode imageURLNode = doc.DocumentElement.SelectSingleNode (me.IMAGE_PATH);
				if (imageURLNode != null) 
					return imageURLNode.InnerText;
				else
					return "";
			}
		}

		public Image Image
		{
			get {
				if (doc == null) return null;
				if (_image == null) 
				{
					if (imageRequest != null)
					{
						while (imageRequest != null) Thread.Sleep(50);
						return _image;
					}
					else
					{
						if (ImageURL != "")
						{
							// A synchronous download on the calling thread; a temp file is made
							// for each fetch and Image.FromFile keeps it locked while the image
							// lives.
							WebClient client = new WebClient();
							string fname = Path.GetTempFileName();
							client.DownloadFile (ImageURL, fname);
							_image = Image.FromFile (fname);
						}
					}
				}
				return _image;
			}
		}

		private void ImageRequest_Updated (IAsyncResult ar)
		{
			try
			{
				WebResponse response = imageRequest.EndGetResponse (ar);
				_image = Image.FromStream(response.GetResponseStream());
				imageRequest = null;
			}
			catch (Exception) {} // not that important really
		}

		public bool WaitingForImage 
		{
			get {return !(imageRequest == null);}
		}
		#endregion properties

		#region properties
		public REQUEST_STATUS Status 
		{
			get {return _status;}
		}  
		
		private REQUEST_STATUS status 
		{
			set 
			{ 
				_status = value;
				// Raised on whatever thread changes the status; the EventArgs argument is always
				// null.
				if (_status_changed != null) _status_changed (this, null);
			}
		}
		
		/// <returns>true if marking succeeded.</returns>
		public bool MarkItemAsRead (string itemName, bool isRead)
		{
			if (itemName == ABOUT) return true; 
			if (doc == null) return false; 
		
			XmlElement root = doc.DocumentElement;
			XmlElement item = (XmlElement)root.SelectSingleNode (me.ITEM_PATH 
				+ "[" + me.ITEM_TITLE + "=" + XPathLiteral(itemName) + "]", nsMgr);
			if (item != null) 
				item.SetAttribute("IsRead", isRead.ToString());
			else return false; // item not present

			// The registry value only records the title; it is written even when isRead is false,
			// so an unmark is not persisted and the item comes back as read after the next fetch.
			RegistryKey key = RssUtils.RssKey.OpenSubKey(URL, true);
			if (key != null) 
				key.SetValue (itemName, 1);
			else return false; // couldnt find key

			return true;
		}

		public void MarkAllAsRead()
		{
			// Throws NullReferenceException if called before any document exists.
			foreach (XmlElement item in doc.DocumentElement.SelectNodes (me.ITEM_PATH ))
			{
				item.SetAttribute("IsRead", "True");
				// The key is opened again for each item and never closed.
				RegistryKey key = RssUtils.RssKey.OpenSubKey(URL, true);
				if (key != null) key.SetValue (itxt(item, me.ITEM_TITLE), 1);
			}
		}

		/// <summary>
		/// A value of <see langword="false"/> indicates that an error occured, so the
		/// the caller should stop checking.
		/// </summary>
		public bool IsRead(string itemName)
		{
			if (itemName == ABOUT) return false; 
			if (doc == null) return false;  
			try 
			{
				XmlElement root = doc.DocumentElement;
				XmlElement item = (XmlElement)root.SelectSingleNode (me.ITEM_PATH 
					+ "[" + me.ITEM_TITLE + "=" + XPathLiteral(itemName) + "]");

				if (item != null) 
					return 
						item.GetAttribute("IsRead") == bool.TrueString;
			}
			catch (Exception) {return false;}
			return false;
		}

		public bool IsAnyInCategoryUnread (string catName)
		{
			if (doc == null) return true; 

			XmlElement root = doc.DocumentElement;

			// Unlike UnreadItemsInCategory, an empty name is not mapped to items without a
			// category.
			int count = root.SelectNodes (me.ITEM_PATH 
				+ "[ not(@IsRead='True') and " + me.ITEM_CATEGORY  + "="
				+ XPathLiteral(catName) + "]", nsMgr
				).Count;

			return count > 0;
		}
		#endregion properties


		#region XML

		// event handler for request updates. 
		private void Request_Updated(IAsyncResult ar) 
		{
			WebResponse response=null;
			try 
			{
				response = request.EndGetResponse (ar);
			}
			catch (Exception)
			{
				status = REQUEST_STATUS.Error;
				return;
			}
			// The body is decoded as UTF-8, the encoding of XML that declares no other, unless it
			// starts with a byte order mark.
			StreamReader reader = new StreamReader (response.GetResponseStream());
			string  text = reader.ReadToEnd();
			reader.Close();

			NameTable nt = new NameTable();
			nsMgr = new XmlNamespaceManager(nt);
			try 
			{
				doc.LoadXml (text);
			}
			catch (Exception) 
			{
				try // source was sgml
				{
					// The second attempt strips the "o:" prefix so documents using it without
					// declaring it can parse.
					text = text.Replace ("<o:", "<").Replace ("</o:", "</");
					doc.LoadXml (text); 
				}
				catch (Exception ex)
				{
					// On a second failure the document is the empty placeholder root again, so the
					// code below finds no items. The text is kept in the temporary folder.
					doc.LoadXml ("<" + me.FEED_ELEMENT + "/>");
					StreamWriter writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "temp.xml"), false);
					writer.WriteLine (ex.Message);
					writer.WriteLine (text);
					writer.Close();
				}

			}
			// Root-name check picks the RDF type; the namespace is added so prefixed RDF paths
			// resolve with nsMgr.
			if (doc.DocumentElement.Name == new RdfType().FEED_ELEMENT) 
			{
				me = new RdfType();
				nsMgr.AddNamespace("rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
			}
			// if the xml version is atom 0.1, normalise the document into RSS 2.0
			else if (doc.DocumentElement.GetAttribute ("xmlns") == "http://purl.org/atom/ns#") 
				if (_isRestricted) 
					doc.LoadXml (AtomAggregator.UNLICENSED);
				else
					doc.LoadXml (AtomAggregator.NormaliseToRss2(text));
			
	  // clean up registry
			RegistryKey key = RssUtils.RssKey.OpenSubKey(URL, true);
			// Throws if the URL sub key is missing, e.g. for an aggregator made with the private
			// constructor; the status then never reaches Ready.
			string [] savedItems = key.GetValueNames();

			string [] items = Items;

			foreach (string name in savedItems)
			{
				// Every saved title is re-applied to the freshly loaded document, which restores
				// read state across fetches.
				MarkItemAsRead (name, true);
				// Titles no longer in the feed are pruned so the registry does not grow without
				// bound; the empty default value name is kept.
				if (Array.IndexOf(items, (object) name) < 0 && name != "")
					key.DeleteValue (name);
			}

			status = REQUEST_STATUS.Ready;
		}

		private void PrintTree (XmlNode node)
		{
			foreach (XmlNode nd in node.ChildNodes ) 
				PrintTree (nd);
		}

		private string FullNameOfNode(XmlNode node)
		{
			if (node == null) return "";
			return FullNameOfNode(node.ParentNode) + "/" + node.LocalName;
		}

		private static string XPathLiteral (string value)
		{
			if (value == null) value = "";
			if (value.IndexOf('\'') < 0) return "'" + value + "'";
			if (value.IndexOf('"') < 0) return "\"" + value + "\"";
			// Example: a'b"c becomes concat('a', "'", 'b"c'), since XPath 1.0 has no escape inside
			// a literal.
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		internal static string ixml (XmlElement item, string path) 
		{
			string res = "";
			try {res = item.SelectSingleNode(path).InnerXml;}
			catch (Exception){}
			return res;
		}

		/// use .Value for completeness / can throw exceptions.
		internal static string itxt (XmlElement item, string path) 
		{
			string res = "";
			try {res = item.SelectSingleNode(path).InnerText;}
			catch (Exception){}
			return res;
		}

		internal static string ival (XmlElement item, string path) 
		{
			string res = "";
			try {res = item.SelectSingleNode(path).Value;}
			catch (Exception){}
			return res;
		}
		#endregion XML

		public bool IsRestricted 
		{
			get {return _isRestricted;}
			set {_isRestricted = value;}
		}

	}
}
