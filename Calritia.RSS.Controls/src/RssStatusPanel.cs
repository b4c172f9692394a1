using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace Calritia.RSS
{
	/// <summary>
	/// Status bar panel that shows the feed icon. It spins the icon while a fetch is running, then
	/// flashes it or opens unread articles, as NewItemAction says.
	/// </summary>
	public sealed class RssStatusPanel : StatusBarPanel
	{
		RssMenu _menu = null;
		private Icon _customerIcon;
		private Icon _possibleCustomerIcon;
		string _email;

		ITEM_ACTION _action = ITEM_ACTION.Flash;

		private System.Threading.Timer _flashtimer;
		private System.Threading.Timer _spintimer;
		private const int SPIN_TICK = 50;

		static readonly string[] ICONS = new string[] {
						"h1.ico","h2.ico","h3.ico","h4.ico","h0.ico"};
		// The spin frames are loaded once and shared, so a tick makes no new icon.
		static readonly Icon[] SPIN_ICONS = Array.ConvertAll<string, Icon>(ICONS, delegate(string name) { return new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream(name)); });

		public RssStatusPanel()
		{
			InitializeComponent();

			// The shown icon starts as the default. The possible customer icon only replaces it
			// once an unrestricted feed has updated.
			_customerIcon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("h0.ico"));
			_possibleCustomerIcon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("h0.ico"));

			// create the flash timer, start in 200ms and then repeat every 200ms.
			_flashtimer = new System.Threading.Timer(new System.Threading.TimerCallback(Flash_Tick), this, 200, 200);
		}


		private void InitializeComponent()
		{
			this.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.Sunken;
			this.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.None;
			this.Width = 22;
			this.Style = System.Windows.Forms.StatusBarPanelStyle.Text;

			Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("h0.ico"));
			ToolTipText = "Calritia Aggregator Status Panel - NoURL";
			Text = "";
		}

		public RssStatusPanel(string url) : this()
		{
			RssFeedUrl = url;
		}

		public void Panel_Click(object sender, System.Windows.Forms.StatusBarPanelClickEventArgs e)
		{
			if (e.StatusBarPanel == this)
			{
				if (_menu.Status == REQUEST_STATUS.Ready)
				{
					ContextMenu menu = new ContextMenu(new MenuItem[] { _menu });
					menu.Show(sender as Control, new Point(e.X, e.Y));
					
					Icon=_customerIcon;
				}
				else
				{
					ContextMenu menu = new ContextMenu(new MenuItem[] { new MenuItem("Status: " + _menu.Status) });
					menu.Show(sender as Control, new Point(e.X,e.Y));
					Icon=_customerIcon;
				}
			}
		}

		/// <summary>
		/// Matches on the item's text and returns the first match. A new submenu is only added when
		/// none matches.
		/// </summary>
		private Menu FindOrCreateCategory(Menu parent, string catName)
		{
			foreach (MenuItem m in parent.MenuItems)
				if (m.Text == catName)
					return m;
			
			return parent.MenuItems.Add(catName);
		}

		public string RssFeedUrl
		{
			get
			{
				if (_menu != null)
					return _menu.URL;
				else 
					return "";
			}
			set
			{
				// Setting the URL replaces the whole RssMenu. The email is copied only at this
				// point, so set CompanyRegistrationEmail before RssFeedUrl.
				_menu = new RssMenu(value);
				_menu.CompanyRegistrationEmail = _email;

				ToolTipText = value; 
			}
		}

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

		private void Menu_Updated(object sender, EventArgs e)
		{
			// Restricted feeds keep the default icon, even if CustomerIcon was set.
			if (!_menu.IsRestricted)
				_customerIcon = _possibleCustomerIcon;

			Icon=_customerIcon;

			ToolTipText = _menu.Title;
		}

		int cnt =0;
		private void Flash_Tick(object o)
		{
			// The timer ticks on a pool thread; the panel is changed on its status bar's thread.
			if (Parent != null && Parent.InvokeRequired)
			{
				Parent.BeginInvoke(new System.Threading.TimerCallback(Flash_Tick), o);
				return;
			}
			if (_menu != null && _menu.Status == REQUEST_STATUS.Ready && _menu.NumberUnreadItems > 0)
			{
				switch (_action)
				{
					case ITEM_ACTION.Flash:

						// Over a 16-tick cycle the icon is blanked at ticks 0 and 8. At 200 ms a
						// tick, that is a 200 ms blank every 1.6 s.
						if (cnt % 8==0)
							Icon = null;
						else 
							Icon = _customerIcon;
		
						cnt++;
						cnt %=16;
			
						break;

					case ITEM_ACTION.Show:
						// Runs on every 200 ms tick for as long as unread items remain.
						_menu.OpenUnread();
						break;
				}
			}
		}

		private void Spin_Tick(object o)
		{
			if (Parent != null && Parent.InvokeRequired)
			{
				Parent.BeginInvoke(new System.Threading.TimerCallback(Spin_Tick), o);
				return;
			}
			// Spinning stops once the fetch has ended, whether it succeeded or failed. A tick
			// that was already under way finds the timer gone.
			if (_menu.Status == REQUEST_STATUS.Ready || _menu.Status == REQUEST_STATUS.Error)
			{
				if (_spintimer != null)
					_spintimer.Dispose();
				_spintimer= null;
			}
			else 
			{
				// Flash_Tick leaves cnt anywhere below 16, so SPIN_ICONS[cnt%8] uses indexes 0–3
				// only when cnt%8 is below 4. Four frames h1–h4 are followed by four ticks of
				// h0, so a full turn takes 400 ms at 50 ms a tick.
				if (cnt % 8 < 4)
					Icon = SPIN_ICONS[cnt%8];
				else 
					Icon = SPIN_ICONS[4];

				cnt++;
				cnt %=8;
			}
		}


		private void doShow(object o)
		{
			_menu.OpenUnread();
		}

		public void Fetch()
		{
			// RssFeedUrl returns "" when no menu exists, so this also catches a URL that was never
			// set.
			if (RssFeedUrl == "")
				throw new ApplicationException("Cannot fetch until the RssFeedUrl has been set");

			_menu.Updated += new EventHandler(Menu_Updated);
			_spintimer = new System.Threading.Timer(new System.Threading.TimerCallback(Spin_Tick), this, SPIN_TICK, SPIN_TICK);
			_menu.Update();
		}
		public ITEM_ACTION NewItemAction
		{
			get
			{
				return _action;
			}
			set
			{
				_action = value;
			}
		}

		/// <summary>
		/// The icon the objects uses when it has checked on the existence of a customer
		/// </summary>
		public Icon CustomerIcon
		{
			get
			{
				return _possibleCustomerIcon;
			}
			// Takes effect at once only if the menu exists and is unrestricted. Otherwise it waits
			// for the next Menu_Updated.
			set
			{
				_possibleCustomerIcon = value;
				if (_menu != null)
					if (!_menu.IsRestricted)
						_customerIcon = value;
			}
		}
		public bool Categorise
		{
			get 
			{
				return(RssUtils.GetOption("ShowCategories")=="1");
			}
			set 
			{
				// The option is stored globally, and the menu is rebuilt so the change shows at
				// once.
				RssUtils.SetOption("ShowCategories", value ? "1" : "0");
				if (_menu != null)
					_menu.MakeMenu();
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
	}
}
