/*
 * A designer component that owns one RssStatusPanel and attaches it to a chosen StatusBar. Its
 * feed, email, icon and category properties pass straight through to the panel, and setting
 * StatusBar adds the panel and wires its click handler. The nested StatusBars converter lets the
 * property grid list and pick status bars by name. It finds them in a container taken from the
 * conversion context or, failing that, from the static fields the constructors fill.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Calritia.RSS
{
	[ToolboxBitmap (typeof (RSS.RssStatusPanelControl), "RssStatusPanelControl.bmp")]
	public sealed class RssStatusPanelControl : Component, ISupportInitialize
	{
		/// <summary>
		/// Fallbacks for the converter when the context has no container; each is overwritten by
		/// later constructions.
		/// </summary>
		internal static IContainer _theContainer=null;
		internal static RssStatusPanelControl _this=null;

		public RssStatusPanelControl()
		{
			_this = this;
			// The panel exists from construction, so the pass-through properties can be set before
			// a StatusBar is chosen.
			_rssPanel = new RssStatusPanel();
		}

		public RssStatusPanelControl(IContainer container)
		{
			_rssPanel = new RssStatusPanel();

			_theContainer = container;
			_theContainer.Add(this);
		}

		private StatusBar _statusBar = null;
		[Category("General"), Description ("The StatusBar that the panel is attached to")]
		public StatusBar StatusBar
		{
			get 
			{
				return _statusBar; 
			}
			set
			{
				// A null value is ignored, leaving the current bar in place.
				AddToStatusBar(value);				
			}
		}

		/// This is the converter for the class
		class StatusBars : System.ComponentModel.TypeConverter
		{
			/// <summary>
			/// The container from the most recent conversion context, tried first by statusBars.
			/// </summary>
			IContainer _container1=null;

			public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType) 
			{
				if(sourceType==typeof(StatusBar) || sourceType == typeof(string))
					return(true);
				return(false);
			}

			public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType) 
			{
				if(destinationType==typeof(StatusBar) || destinationType == typeof(string))
					return(true);
				return(false);
			}

			public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value) 
			{

				// A string becomes the StatusBar with that Name, or null if none matches; a
				// StatusBar becomes its Name.
				if (CanConvertFrom(context, value.GetType())) 
				{
					_container1 = context.Container;
					if (value is string) 
					{
						foreach(StatusBar c in statusBars)
							if (c.Name == value.ToString())
								return c;
					}
					else 
						return ((StatusBar)value).Name;
				}
				return null;
			}

			public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType) 
			{
				// Checks the target type but maps by the value's type, so the result matches
				// ConvertFrom for the same value.
				if (CanConvertTo(context, destinationType)) 
				{
					_container1 = context.Container;
					if (value is string) 
					{
						foreach(StatusBar c in statusBars)
							if (c.Name == value.ToString())
								return c;
					}
					else 
						return ((StatusBar)value).Name;
				}
				return null;
			}

			public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context) 
			{
				return(true);
			}

			public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context) 
			{
				// Exclusive standard values limit the grid to the listed bars rather than free
				// text.
				return(true);
			}

			public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(System.ComponentModel.ITypeDescriptorContext context) 
			{
				return (new System.ComponentModel.TypeConverter.StandardValuesCollection(statusBars));
			}


			/// <summary>
			/// Collects every StatusBar in the first container found among the context's, the
			/// static _theContainer and _this's own Container.
			/// </summary>
			ArrayList statusBars
			{
				get 
				{
					// this will return an empty array in case we're at designtime.
					ArrayList list=new ArrayList();
				
					// probably design time now.
					IContainer container=_container1 as IContainer;

					// use the static value to reattempt
					if (container == null)
						container = RssStatusPanelControl._theContainer;
					// use the static value to reattempt
					if (container == null)
						container = RssStatusPanelControl._this.Container;

					foreach (Component c in container.Components)
						if (c is StatusBar)
							list.Add(c);
					return(list);
				}
			}
		}

		[Category("General"), Description ("The URL of the RSS feed.")]
		public string RssFeedUrl
		{
			get 
			{
				return _rssPanel.RssFeedUrl;
			}
			set 
			{
				_rssPanel.RssFeedUrl = value;
			}
		}

		[Category("General"), Description ("The email of the contact within the company that registered the url.  This is used as part of the identifying key.")]
		public string CompanyRegistrationEmail
		{
			get 
			{
				return _rssPanel.CompanyRegistrationEmail;
			}
			set 
			{
				_rssPanel.CompanyRegistrationEmail = value;
			}
		}

		[Category ("Licensable Features"), Description ("Set the icon to be displayed in the panel")]
		public Icon CustomerIcon
		{
			get
			{ 
				return _rssPanel.CustomerIcon;
			}
			set 
			{ 
				_rssPanel.CustomerIcon = value; 
			}
		}
		[Category("Licensable Features"), Description ("Show the articles in subdirectories based on the article category")]
		public bool Categorise
		{
			get 
			{
				return _rssPanel.Categorise;
			}
			set 
			{
				_rssPanel.Categorise = value;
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
			StatusBar sb = StatusBar;
		}
		#endregion

		readonly RssStatusPanel _rssPanel;

		public void Fetch()
		{
			StatusBar sb = StatusBar;
			_rssPanel.Fetch();
		}
		private void AddToStatusBar(StatusBar status)
		{
			if (status != null)
			{
				// The bar is recorded before the duplicate check, and the early return also skips
				// attaching the click handler, so setting the same bar twice adds one panel and
				// one handler.
				_statusBar = status;

				// already there
				foreach (object o in _statusBar.Panels)
					if (o == _rssPanel)
						return;

				_statusBar.Panels.Add(_rssPanel);
				_statusBar.ShowPanels = true;
				// Panel_Click receives clicks for every panel of the bar and acts only when the
				// clicked panel is this one.
				_statusBar.PanelClick += new StatusBarPanelClickEventHandler(_rssPanel.Panel_Click);
			}
		}
	}
}
