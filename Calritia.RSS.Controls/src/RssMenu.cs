/*
 * Shows one feed's items as sub-items of a menu entry and rebuilds them in MakeMenu whenever the
 * feed or the licence state changes. Update starts a feed refresh. While the menu is restricted
 * and no request is pending, it also starts a licence check whose reply is compared with a locally
 * computed hash, and a pass removes the item limit and allows categories. Once the check service
 * has answered, adverts shared by all menus are fetched while either advert is still null.
 * Agg_StatusChanged and Advert_Updated send their rebuilds through the synchronization context
 * captured at construction. Clicking an item marks it read and opens an ItemForm.
 */
using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Text;
using System.IO;
using System.Drawing;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Xml;
namespace Calritia.RSS
{
	public sealed class RssMenu : MenuItem
	{
		public event EventHandler Updated;
		/// <summary>
		/// The app name sent with the licence check. MakeMenu shows the second advert only when
		/// this differs from its starting value.
		/// </summary>
		internal string _restrictionApp = "RssDeveloperPack";
		/// <summary>
		/// A restricted flat menu shows at most this many feed items below the top block. The cap
		/// is checked against topCount in MakeMenu.
		/// </summary>
		internal int _restrictItemCount=2;
		/// <summary>
		/// When set, a restricted menu leaves out enclosure sub-menus, and a failed check passes
		/// this value to the aggregator's IsRestricted.
		/// </summary>
		internal bool _restrictFeedType=false;
		/// <summary>
		/// Starts true, so the first Update runs a licence check.
		/// </summary>
		private bool _isRestricted=true;
		private string _restrictionEmail;
		private ArrayList _topLevelMenus=new ArrayList();
		private IRssAggregator _agg;
		/// <summary>
		/// The About and Purchase entries are created by the first RssMenu and reused by later
		/// ones.
		/// </summary>
		internal static RssItem PURCHASE_ITEM;
		internal static RssItem ABOUT_ITEM;
		private RssItem ERROR_ITEM;
		/// <summary>
		/// Adverts from the advert feed, shared by every menu. _advert shows only while restricted,
		/// and _advert2 shows only for an app other than the default.
		/// </summary>
		private static IRssItem _advert;
		private static IRssItem _advert2;
		/// <summary>
		/// The pending licence or advert request. Update starts a new check only while this is
		/// null.
		/// </summary>
		private WebRequest request;
		private REQUEST_STATUS _status=REQUEST_STATUS.NoURL;
		/// <summary>
		/// Captured on the constructing thread. It is null when that thread has no context, and
		/// then OnMenuThread runs calls directly.
		/// </summary>
		private readonly SynchronizationContext _context=SynchronizationContext.Current;
		public RssMenu(string url)
		{
			Image img=new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("smallLogo.bmp"));
			if (ABOUT_ITEM==null) ABOUT_ITEM=new RssItem(img,"About Calritia Developer's Pack","Calritia Developer's Pack v"+Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+"\r\nClick here to go see the website yourself","http://www.calritia.example",DateTime.Now,"about");
			if (PURCHASE_ITEM==null) PURCHASE_ITEM=new RssItem(img,"Purchase RSS Developer's Pack","Click here to go to the purchase page on the Haumöhio website for the Rss Developer's Pack","http://www.calritia.example/purchaseStatuspanel.html",DateTime.Now,"Purchase");
			_topLevelMenus=new ArrayList();
			_agg=new RssAggregator(url);
			_agg.StatusChanged+=new Calritia.RSS.StatusChangedHandler(Agg_StatusChanged);
			Text="New Feed";
			this.Popup+=new EventHandler(OnPopup);
			this.Click+=new EventHandler(OnPopup);
			// Copied here and after each Update. Agg_StatusChanged refreshes it when the fetch
			// ends.
			_status=_agg.Status;
		}
		public string CompanyRegistrationEmail
		{
			get
			{
				return _restrictionEmail;
			}
			set
			{
				_restrictionEmail=value;
			}
		}
		public void Update()
		{
			if (_agg!=null)
			{
				// The licence check runs alongside the feed fetch. Its callback rebuilds the menu
				// only if the feed is already Ready by then.
				if (request==null && _isRestricted) TestRestriction();
				_agg.Update();
				_status=_agg.Status;
			}
		}
		public REQUEST_STATUS Status
		{
			get
			{
				return _status;
			}
		}
		public string URL
		{
			get
			{
				return _agg.URL;
			}
		}
		public string Title
		{
			get
			{
				return _agg.ChannelTitle;
			}
		}
		public int NumberItems
		{
			get
			{
				return _agg.Items.Length;
			}
		}
		public int NumberUnreadItems
		{
			get
			{
				return _agg.UnreadItems.Length;
			}
		}
		public bool IsRestricted
		{
			get
			{
				return _isRestricted;
			}
		}
		public string AgentCharacter
		{
			get
			{
				return RssUtils.RssKey.GetValue("Agent","Merlin").ToString();
			}
			set
			{
				RssUtils.RssKey.SetValue("Agent",value);
			}
		}				
		/// <summary>
		/// Rebuilds the sub-menu from scratch. The commands, About, Purchase while restricted,
		/// added top-level items and adverts come first, counted in topCount, then a separator and
		/// the feed items. Categories are used only when the ShowCategories option is "1" and the
		/// menu is unrestricted, otherwise the items are listed flat.
		/// </summary>
		public void MakeMenu()
		{
			// Category names are split on the null character, so a name without one yields a
			// single menu level.
			char splitter='\0';
			// Counts the four fixed entries added next: three commands and About.
			int topCount=4;

			MenuItems.Clear();
			Text=_agg.ChannelTitle;

			MenuItem mitem=MenuItems.Add("Mark All Read",new EventHandler(item_Click));
			MenuItem mitem2=MenuItems.Add("Show All Unread",new EventHandler(item_Click));
            MenuItem mitem3 = MenuItems.Add("Speak All Unread", new EventHandler(item_Click));
			MenuItems.Add(ABOUT_ITEM.Title,new EventHandler(About_Click));
			if (_isRestricted) 
			{
				MenuItems.Add(PURCHASE_ITEM.Title,new EventHandler(Purchase_Click));
				topCount++;
			}
			foreach (MenuItem menuItem in _topLevelMenus)
			{
				MenuItems.Add(menuItem);
				topCount++;
			}
			if (_advert!=null && _isRestricted)
			{
				MenuItems.Add("-");
				topCount++;
				MenuItems.Add(_advert.Title,new EventHandler(advert_Click));
				topCount++;
			}
			if (_advert2!=null && _restrictionApp!="RssDeveloperPack")
			{
				MenuItems.Add("-");
				MenuItems.Add(_advert2.Title,new EventHandler(advert2_Click));
				topCount+=2;
			}
			MenuItems.Add("-");
			string[] cats=null;
			if (RssUtils.GetOption("ShowCategories")=="1" && !_isRestricted)
			{
				if (RssUtils.GetOption("HideReadItems")=="1")	cats=_agg.UnreadCategories;
				else cats=_agg.Categories;

				foreach (string cat in cats)
				{
					MenuItem catMenu=this;
					if (cat!= "")
					{
						// Each non-empty part finds or creates one nested sub-menu, going down
						// from this menu. An empty category leaves catMenu as this menu, so its
						// items sit at the top level with no commands of their own.
						foreach (string subcat in cat.Split(splitter)) if (subcat!="") catMenu=FindOrCreateCategory(catMenu,subcat.Trim());
						// Bold marks a category that holds any unread item.
						if (_agg.IsAnyInCategoryUnread(cat))	catMenu.DefaultItem=true;
						
							catMenu.MenuItems.Add("Mark All Read",new EventHandler(item_Click));

							catMenu.MenuItems.Add("Show All Unread",new EventHandler(item_Click));
						catMenu.MenuItems.Add("-");
					}

					string[] items=null;
					if (RssUtils.GetOption("HideReadItems")=="1")	items=_agg.UnreadItemsInCategory(cat);
					else items=_agg.ItemsInCategory(cat);
					foreach (string item in items)
					{
						MenuItem mitm=catMenu.MenuItems.Add(item,new EventHandler(item_Click));

						// When read items are shown, the unread ones are bold. When they are
						// hidden, every listed item is unread, so none is marked.
						if (RssUtils.GetOption("HideReadItems")!="1" && !_agg.IsRead(item)) mitm.DefaultItem=true;
					}
				}
			} else
			{
				if (RssUtils.GetOption("HideReadItems")=="1")	cats=_agg.UnreadItems;
				else cats=_agg.Items;

				foreach (string item in cats)
				{
					// With no extras, topCount is 4 and the separator makes 5 entries. Items are
					// added while the count is at most 6, so exactly two appear.
					if (MenuItems.Count>_restrictItemCount+topCount && IsRestricted)
					{
						break;
					}
					MenuItem mitm=MenuItems.Add(item,new EventHandler(item_Click));
					IRssItem rssitem=_agg[item];
					if (rssitem.Enclosures.Length>0)
					{
						// A menu item with children opens its sub-menu instead of firing Click, so
						// the item is repeated as the first child, followed by a separator and its
						// enclosures.
						if (!IsRestricted || !_restrictFeedType)
						{
							mitm.MenuItems.Add(item,new EventHandler(item_Click));
							mitm.MenuItems.Add("-");
							foreach (string enc in rssitem.Enclosures) mitm.MenuItems.Add(enc,new EventHandler(itemEnclosure_Click));
						}
					}
					if (RssUtils.GetOption("HideReadItems")!="1" && !_agg.IsRead(item)) mitm.DefaultItem=true;
				}
			}
			// If the separator is still the last entry and the menu starts with the fixed
			// commands, no feed entries were added, and the whole sub-menu is emptied.
			if (MenuItems[MenuItems.Count-1].Text=="-" && MenuItems[0].Text=="Mark All Read") MenuItems.Clear();
			// The parent is bold while the feed has any unread item.
			DefaultItem=_agg.UnreadItems.Length>0;
		}
		/// <summary>
		/// Locked so that calls run one after another. It waits until the aggregator has its image,
		/// so every form can show it.
		/// </summary>
		public void OpenUnread()
		{
			lock (this)
			{
				while (_agg.WaitingForImage) Thread.Sleep(100);
				string[] unreads=_agg.UnreadItems;
				if (unreads.Length>0)
				{
					// A form opens only for items where MarkItemAsRead returns true.
					foreach (string item in unreads) if (_agg.MarkItemAsRead(item,true)) 
						{
							IRssItem i=_agg[item];
							if (i!=null) new ItemForm(i).Show();
						}
					MakeMenu();
				}
			}
		}
		/// <summary>
		/// Shows and speaks each unread item in turn, blocking until each has been spoken. The
		/// channel title is spoken before the first item only. An exception for one item is
		/// swallowed and the loop moves on.
		/// </summary>
		public void SpeakUnread()
		{
			string[] unreads=_agg.UnreadItems;
			if (unreads.Length>0)
			{
				bool firstTime=true;
				foreach (string item in unreads) if (_agg.MarkItemAsRead(item,true)) 
				{

					IRssItem i=_agg[item];
						if (i!=null)
						{
							try 
							{
								ItemForm fm=new ItemForm(i);
								fm.Show();
								if (firstTime) fm.Speak(_agg.ChannelTitle);
								else fm.Speak();
								fm.Close();
							}
							catch (Exception) {}
							finally
							{
								firstTime=false;
							}
						}
				}
				MakeMenu();
			}
		}
		internal void AddTopLevelMenuItem(MenuItem menuItem)
		{
			_topLevelMenus.Add(menuItem);
		}
		internal IRssItem RestrictionAdvert
		{
			get
			{
				return _advert;
			}
		}
		internal IRssItem FixedAdvert
		{
			get
			{
				return _advert2;
			}
		}
		private void TestRestriction()
		{
			// Sends the registration email, the feed URL and the app name. Request_Updated judges
			// the reply.
			request=WebRequest.Create(@"http://www.calritia.example/check.php"+"?email="+_restrictionEmail+"&url="+_agg.URL+"&app="+this._restrictionApp);
			request.BeginGetResponse(new AsyncCallback(Request_Updated),this);
		}
		private void Request_Updated(IAsyncResult ar)
		{
			WebResponse response=null;
			string reply="";
			try 
			{
				response=request.EndGetResponse(ar);
				StreamReader srdr=new StreamReader(response.GetResponseStream(),Encoding.GetEncoding(1252));
				reply=srdr.ReadToEnd();
				srdr.Close();
			}
			catch (Exception) //Internet connection probably not working
			{
				// On failure the menu text changes, clicking it shows the connection error, and
				// the menu stays restricted. Every failure adds one more Click handler.
				Text="No Internet connection";
				Click+=new EventHandler(Error_Click);
				return;
			}
			finally
			{
				request=null;
			}
			// Runs after the finally has cleared request, so the advert request that GetAdvert
			// stores there is not wiped.
			GetAdvert();
			
			string cvtdate=DateTime.Now.ToUniversalTime().ToString("dd MMM yyyy");
			string uncvt=this._restrictionEmail+_agg.URL+this._restrictionApp+cvtdate;
			// This is the same expected hash as in Utils: email, feed URL, app and the UTC "dd MMM
			// yyyy" date, upper-cased, padded with '*' to 256 characters, then MD5 as upper-case
			// hex.
			string cvt=Utils.Hash((uncvt).ToUpper().PadRight(256,'*'));
			if (reply==cvt)
			{
				_isRestricted=false;
				_agg.IsRestricted=false;
			} else
			{
				_isRestricted=true;
				// A failed check keeps the item cap and passes _restrictFeedType down to the
				// aggregator.
				_agg.IsRestricted=_restrictFeedType;
			}
			ActivityMonitor am=new ActivityMonitor(this._restrictionApp,_agg.URL,Environment.UserDomainName+@"\"+Environment.UserName);
			// When the feed finished before the check, its rebuild used the old licence state. The
			// menu is therefore rebuilt and Updated is raised again here.
			if (_status==REQUEST_STATUS.Ready)
			{
				MakeMenu();
				if (Updated!=null) Updated(this,new EventArgs());
			}
		}
		private void GetAdvert()
		{
			// The adverts are static, so once both are set no menu fetches them again.
			if (_advert==null || _advert2==null)
			{
				request=WebRequest.Create(@"http://www.calritia.example/MonthlyAdvert.xml");
				request.BeginGetResponse(new AsyncCallback(Advert_Updated),this);
			}
		}
		private void Advert_Updated(IAsyncResult ar)
		{
			WebResponse response=null;
			string reply="";
			try 
			{
				response=request.EndGetResponse(ar);
				StreamReader srdr=new StreamReader(response.GetResponseStream(),Encoding.GetEncoding(1252));
				reply=srdr.ReadToEnd();
				srdr.Close();
			}
			catch (Exception er) //Internet connection probably not working
			{
				Console.WriteLine(@"Error Getting Advert:"+er.ToString());
				return;
			}
			finally
			{
				request=null;
			}
			XmlDocument x=new XmlDocument();
			// With no resolver, DTDs and external entities named in the reply are not fetched.
			x.XmlResolver=null;
			try
			{
				x.LoadXml(reply);
			}
			catch (Exception er) //not an advert feed
			{
				Console.WriteLine(@"Error Getting Advert:"+er.ToString());
				return;
			}
			// Picks the first item whose category is Restricted and the first whose category is
			// Fixed. A missing one leaves that advert null.
			XmlElement el=(XmlElement)x.DocumentElement.SelectSingleNode("//item[category='Restricted']");
			XmlElement el2=(XmlElement)x.DocumentElement.SelectSingleNode("//item[category='Fixed']");
			_advert=this.makeItemFromElement(el);
			_advert2=this.makeItemFromElement(el2);
			// Rebuilds only when the feed is already loaded. Otherwise Agg_StatusChanged builds
			// the menu later with the adverts in place.
			if (_status==REQUEST_STATUS.Ready) OnMenuThread(delegate { MakeMenu(); });
		}
		/// <summary>
		/// Web responses arrive on pool threads; the items are changed on the thread that made the menu.
		/// </summary>
		private void OnMenuThread(SendOrPostCallback call)
		{
			if (_context!=null) _context.Send(call,null);
			else call(null);
		}
		/// <summary>
		/// Builds an advert item from its title, description, link and logo children, and each of
		/// these must be present. The logo is downloaded to a temp file and loaded, and any
		/// download or image error leaves the image null.
		/// </summary>
		private IRssItem makeItemFromElement(XmlElement elem)
		{
			if (elem==null)
			{
				Console.WriteLine(@"Advert NULL");
				return null;
			}
			string title=elem.SelectSingleNode("title").InnerText;
			string description=elem.SelectSingleNode("description").InnerText;
			string link=elem.SelectSingleNode("link").InnerText;
			string logo=elem.SelectSingleNode("logo").InnerText;
			Image image=null;
			try 
			{
				WebClient cl=new WebClient();
				string imageFile=System.IO.Path.GetTempFileName();
				cl.DownloadFile(logo,imageFile);
				image=Image.FromFile(imageFile);
			}
			catch (Exception) {}

			Console.WriteLine(@"Advert retrieved: "+title);
			return new RssItem(image,title,description,link,DateTime.Now,"advert");
		}
		private MenuItem FindOrCreateCategory(Menu parent,string catName)
		{
			// Reuses an existing child with the same text, so items that share a category path
			// share sub-menus.
			foreach (MenuItem mi in parent.MenuItems) if (mi.Text==catName) return mi;
			return parent.MenuItems.Add(catName);
		}
		
		/// <summary>
		/// Raised by the aggregator. On Ready the menu is rebuilt on the menu thread before Updated
		/// is raised. On Error only the status changes. Other states are ignored.
		/// </summary>
		private void Agg_StatusChanged(object sender, EventArgs e)
		{
			switch (this._agg.Status)
			{
				case REQUEST_STATUS.Ready:
					OnMenuThread(delegate { MakeMenu(); });
					_status=_agg.Status;
					if (Updated!=null) Updated(this,new EventArgs());
					break;
				case REQUEST_STATUS.Error:
					_status=_agg.Status;
					if (Updated!=null) Updated(this,new EventArgs());
					break;
			}
		}
		/// <summary>
		/// Commands are recognised by their menu text, so a feed item titled like a command runs
		/// that command. Every branch except a missing item ends by rebuilding the menu.
		/// </summary>
		private void item_Click(object sender, EventArgs e)
		{
			if (_agg!=null) 
			{
				string text=((MenuItem)sender).Text;
				if (text=="Mark All Read") _agg.MarkAllAsRead();
				else if (text=="Show All Unread") OpenUnread();
                else if (text == "Speak All Unread") SpeakUnread();
				else
				{
					IRssItem item=_agg[text];
					if (item==null) 
					{
						MessageBox.Show("Can't find "+text);
						return;
					}
					// Marks the clicked entry read. A parent entry has its children marked
					// instead.
					MarkRead((MenuItem)sender);
					ItemForm fm=new ItemForm(item);
					fm.Show();
				}
				MakeMenu();
			}
		}
		private void About_Click(object sender, EventArgs e)
		{
			ItemForm fm=new ItemForm(ABOUT_ITEM);
			fm.Show();
		}
		private void Purchase_Click(object sender, EventArgs e)
		{
			ItemForm fm=new ItemForm(PURCHASE_ITEM);
			fm.Show();
		}
		private void Error_Click(object sender, EventArgs e)
		{
			Image img=new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("smallLogo.bmp"));
			// Rebuilt on each click so the message names the current feed URL.
			ERROR_ITEM=new RssItem(img,"Error connecting to internet","There was an error trying to fetch the news feed from\r\n"+_agg.URL+".\r\nThis is probably because you are not currently connected to the internet",@"file://blank",DateTime.Now,"error");
			ItemForm fm=new ItemForm(ERROR_ITEM);
			fm.Show();
		}
		private void advert_Click(object sender, EventArgs e)
		{
			if (_advert!=null)
			{
				ItemForm fm=new ItemForm(_advert);
				fm.Show();
			}
		}
		private void advert2_Click(object sender, EventArgs e)
		{
			if (_advert2!=null)
			{
				ItemForm fm=new ItemForm(_advert2);
				fm.Show();
			}
		}
		public override string ToString()
		{
			string ret=Text+"\r\n";
			// Writes one line per entry and adds '*' to bold entries.
			foreach (MenuItem item in MenuItems) ret+="-"+item.Text+(item.DefaultItem?"*":"")+"\r\n";
			return ret;
		}	
		private void itemEnclosure_Click(object sender, EventArgs e)
		{
			MenuItem item=(MenuItem)sender;
			// Only http and https enclosures are opened. The shell fallback matches ItemForm's
			// link handling.
			if (item.Text!="" && IsWebAddress(item.Text)) 
			{
				try 
				{
					Process.Start(item.Text);
				}
				catch (Exception)
				{
					Process p=new Process();
					p.StartInfo.FileName=Environment.GetEnvironmentVariable("COMSPEC");
					p.StartInfo.Arguments=" /c start \"\" \""+item.Text.Replace("\"","")+"\"";
					p.Start();						

				}
			}
		}
		private static bool IsWebAddress(string text)
		{
			Uri uri;
			return Uri.TryCreate(text,UriKind.Absolute,out uri) && (uri.Scheme==Uri.UriSchemeHttp || uri.Scheme==Uri.UriSchemeHttps);
		}
		/// <summary>
		/// Recurses through sub-menus and skips the Mark All Read and Show All Unread commands and
		/// separators.
		/// </summary>
		private void MarkRead(MenuItem item)
		{
			if (item.IsParent)
			{
				foreach (MenuItem it in item.MenuItems) MarkRead(it);
			} else	if (item.Text!="Mark All Read" && item.Text!="Show All Unread" && item.Text!="-") this._agg.MarkItemAsRead(item.Text,true);
		}
		private void OnPopup(object sender, EventArgs e)
		{
		}
	}	
}
