/*
 * A designer component that places an RssMenu into a host Menu at a chosen index, optionally
 * framed by separator lines. Properties only store values until EndInit, which saves the category
 * option, builds the RssMenu from the URL and email set so far, and inserts it. Fetch then asks
 * that menu to update.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Calritia.RSS
{
	[ToolboxBitmap (typeof (RSS.RssMenuItemControl), "RssStatusPanelControl.bmp")]
	public sealed class RssMenuItemControl : Component, ISupportInitialize
	{
		/// <summary>
		/// Static, so shared by every instance: the container constructor records its container,
		/// the parameterless one records itself, and the last construction of each kind wins.
		/// </summary>
		internal static IContainer _theContainer=null;
		internal static RssMenuItemControl _this=null;

		public RssMenuItemControl()
		{
			_this = this;
		}

		public RssMenuItemControl(IContainer container)
		{
			_theContainer = container;
			_theContainer.Add(this);
		}

		// The menu the menu item is attached to
		Menu _menu=null;

		[Category("General"), Description ("The Menu that the RssMenuItem is part of")]
		public Menu Menu
		{
			get 
			{
				return _menu;
			}
			set 
			{
				_menu = value;

			}
		}

		RssMenu _rssMenu = null;

		// the index in the menu
		int _idx=-1;
		/// <summary>
		/// The default of -1 keeps AddToMenu from inserting anything.
		/// </summary>
		[Category("General"), Description ("The index in the Menu")]
		public int ItemIndex
		{
			get 
			{
				return _idx;
			}
			set 
			{
				_idx = value;
			}
		}

		// the line before?
		readonly MenuItem LINE_BEFORE = new MenuItem("-");
		// the line after?
		readonly MenuItem LINE_AFTER = new MenuItem("-");

		bool _lineBefore=false;
		[Category("General"), Description ("Add a line to the menu before the RssMenuItem")]
		public bool LineBefore
		{
			get 
			{
				return _lineBefore;
			}
			set 
			{
				_lineBefore = value;
			}
		}


		bool _lineAfter=false;
		[Category("General"), Description ("Add a line to the menu after the RssMenuItem")]
		public bool LineAfter
		{
			get 
			{
				return _lineAfter;
			}
			set 
			{
				_lineAfter = value;
			}
		}

		string _url =null;

		[Category("General"), Description ("The URL of the RSS feed.")]
		public string RssFeedUrl
		{
			get 
			{
				return _url;
			}
			set 
			{
				_url = value;
			}
		}

		string _email = null;

		[Category("General"), Description ("The email of the contact within the company that registered the url.  This is used as part of the identifying key.")]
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

		/// <summary>
		/// Starts from the stored ShowCategories option; EndInit writes the value back.
		/// </summary>
		bool _categorise = (RssUtils.GetOption("ShowCategories")=="1");
		[Category("Licensable Features"), Description ("Show the articles in subdirectories based on the article category")]
		public bool Categorise
		{
			get 
			{
				return _categorise;
			}
			set 
			{
				_categorise = value;
			}
		}

		public string AgentCharacter
		{
			get 
			{
				string ret = RssUtils.RssKey.GetValue("Agent", "Merlin").ToString();
				return ret;
			}
			set 
			{ 
				RssUtils.RssKey.SetValue("Agent", value);
			}
		}


		#region ISupportInitialize Members

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			RssUtils.SetOption("ShowCategories", Categorise ? "1" : "0");

			// The URL and email are copied into the menu once here, so changing RssFeedUrl or
			// CompanyRegistrationEmail after EndInit does not reach it.
			_rssMenu = new RssMenu(_url);
			_rssMenu.CompanyRegistrationEmail = _email;
			AddToMenu();
		}

		#endregion

		public void Fetch()
		{
			// Before EndInit there is no menu and Fetch does nothing.
			if (_rssMenu != null)
				_rssMenu.Update();
		}

		private void AddToMenu()
		{
			if (_menu != null && _idx >= 0 && _rssMenu != null)
			{
				// remove the line and menu if they
				// exists.
				foreach (object o in _menu.MenuItems)
					if (o == _rssMenu || o == LINE_BEFORE || o == LINE_AFTER)
						_menu.MenuItems.Remove(o as MenuItem);

				// add the line after
				if (_lineAfter)
					_menu.MenuItems.Add(_idx, LINE_AFTER);

				_menu.MenuItems.Add(_idx, _rssMenu);

				// add the line before
				if (_lineBefore)
					_menu.MenuItems.Add(_idx, LINE_BEFORE);
			}
		}
	}
}
