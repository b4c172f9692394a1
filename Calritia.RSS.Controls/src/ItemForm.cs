/*
 * Shows one feed item's text in a small tool window, with the aggregator's image docked to its
 * left. Each new window stacks upward from the bottom-right of the primary screen's working area.
 * Double-click, Enter or the Open menu launch the item's link and close the window, and Escape
 * closes it. Speak loads an agent character on first use, then blocks while pumping messages until
 * the character reaches the bookmark added to the end of the spoken text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace Calritia.RSS
{
	internal sealed class ItemForm : Form
	{
		Label box;
		PictureBox pic;
		private readonly IRssItem _item;
		/// <summary>
		/// Count of open windows, shared by every instance. Form_Load raises it to place the window
		/// in the stack and Form_Close lowers it.
		/// </summary>
		private static int nItemsShown = 0;
		ContextMenu _context;
		AxAgentObjects.AxAgent _agent;
		AgentObjects.IAgentCtlCharacterEx _character;
		bool _speechWait=false;
		
		public ItemForm(IRssItem item)
		{
			InitializeComponent();
			Text=item.Title;
			_item=item;
			// Items not published today get their publish date and time added to the title.
			if (_item.PublishDate.Date!=DateTime.Today) Text+=" ("+_item.PublishDate.ToString("dd MMM - HH:mm")+")";
		}
		private void InitializeComponent()
		{
			this.box = new Label();
			_context=new ContextMenu(new MenuItem[] {new MenuItem("Open",new EventHandler(this.Box_Click)),new MenuItem("Speak",new EventHandler(this.Item_Speak))});
			// 
			// box
			// 
			this.box.Dock = System.Windows.Forms.DockStyle.Fill;
			this.box.Enabled = true;
			this.box.Location = new System.Drawing.Point(0, 0);
			this.box.Size = new System.Drawing.Size(440, 88);
			this.box.TabIndex = 0;
			this.box.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.box.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.box.DoubleClick+=new EventHandler(this.Box_Click);
			this.box.KeyDown+=new KeyEventHandler(this.Form_KeyDown);
			this.box.ContextMenu=_context;
			this.box.Cursor=Cursors.Hand;
			// 
			// pic
			// 
			pic=new PictureBox();
			this.pic.Location=new Point(0,0);
			this.pic.Dock=DockStyle.Left;
			this.pic.SizeMode=PictureBoxSizeMode.AutoSize;
			this.pic.DoubleClick+=new EventHandler(this.Box_Click);
			this.pic.KeyDown+=new KeyEventHandler(this.Form_KeyDown);
			this.pic.Cursor=Cursors.Hand;
			this.pic.ContextMenu=_context;
			//
			// ItemForm
			// 
			this.Controls.Add(this.box);
			this.Controls.Add(this.pic);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Size = new System.Drawing.Size(320, 100);
			this.Icon=new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("h0.ico"));
			this.KeyDown+=new KeyEventHandler(this.Form_KeyDown);
			this.Load+=new EventHandler(this.Form_Load);
			this.Closed+=new EventHandler(this.Form_Close);
		}
		private void Form_Load(object sender, EventArgs e)
		{
			Description=_item.DescriptionText;
			nItemsShown++;
			// The n-th open window sits n window heights above the working area's bottom. With a
			// bottom of 1000 and a height of 100, the third window sits at Y 700, and a stack that
			// passes the top is held at 0.
			Location=new Point(Screen.PrimaryScreen.WorkingArea.Right-Width,Screen.PrimaryScreen.WorkingArea.Bottom-Height*nItemsShown);
			if (Location.Y<0) Location=new Point(Location.X,0);
			
			if (_item.AggregatorsImage!=null)
			{
				this.pic.Image=_item.AggregatorsImage;
				// Setting Image can still leave it null, and then the picture is hidden. Otherwise
				// the client area grows to the picture's height so the picture is not clipped.
				if (pic.Image==null) pic.Visible=false;
				else
				{
					Size sz=this.ClientSize;
					if (sz.Height<pic.Height)
					{
						sz.Height=pic.Height;
						this.ClientSize=sz;
					}
				}
			} else pic.Visible=false;
		}
		private void Form_Close(object sender,EventArgs e)
		{
			nItemsShown--;
		}
		public string Description
		{
			set
			{
				this.box.Text=value;
			}
		}

		private void Box_Click(object sender, EventArgs e)
		{
			if (_item.Link!="") 
			{
				try 
				{
					// Only http and https links are started directly, and any other link just
					// closes the window. When Process.Start throws, the link goes to the command
					// shell's start with its quotes removed.
					if (IsWebAddress(_item.Link)) System.Diagnostics.Process.Start(_item.Link);
				}
				catch (Exception)
				{
						System.Diagnostics.Process p=new System.Diagnostics.Process();
						p.StartInfo.FileName=Environment.GetEnvironmentVariable("COMSPEC");
						p.StartInfo.Arguments=" /c start \"\" \""+_item.Link.Replace("\"","")+"\"";
						p.Start();
				}
				finally
				{
					Close();
				}
			}
		}
		private static bool IsWebAddress(string text)
		{
			Uri uri;
			return Uri.TryCreate(text,UriKind.Absolute,out uri) && (uri.Scheme==Uri.UriSchemeHttp || uri.Scheme==Uri.UriSchemeHttps);
		}
		private void Item_Speak(object sender, EventArgs e)
		{
			Speak();
		}
		private void Form_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Escape:
					Close();
					break;
				case Keys.Enter:
					Box_Click(this,null);
					break;
			}
		}
		internal void Speak(string sectionTitle)
		{
			initSpeech();
			_character.Play("Announce");
			_speechWait=true;
			// Bookmark 100 marks the end of the section title. Speak() then reads the item itself.
			_character.Speak(sectionTitle+@"\Mrk=100\",null);
			// Sleeps and pumps messages until onBookmark sees bookmark 100 and clears the flag, so
			// the call returns only after the text has been spoken.
			while (_speechWait)
			{
				System.Threading.Thread.Sleep(100);
				Application.DoEvents();
			}
			Speak();
		}
		internal void Speak()
		{
			initSpeech();
			_speechWait=true;
			_character.Speak(Text+@".  "+box.Text+@"\Mrk=100\",null);
			while (_speechWait)
			{
				System.Threading.Thread.Sleep(100);
				Application.DoEvents();
			}
		}
		private void initSpeech()
		{
			if (_agent==null)
			{
				_agent=new AxAgentObjects.AxAgent();
				_agent.Bookmark+=new AxAgentObjects._AgentEvents_BookmarkEventHandler(this.onBookmark);
				_agent.BeginInit();
				this.Controls.Add(this._agent);
				_agent.EndInit();
			}
			if (_character==null)
			{
				// The character file is looked up in Msagent\chars under the parent of the system
				// folder and is named after the Agent registry value.
				_agent.Characters.Load(this.AgentCharacter,Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System)),@"Msagent\chars\"+AgentCharacter+".acs"));
				_character=_agent.Characters[AgentCharacter];
				_character.LanguageID=0x809;
				_character.MoveTo((short)Location.X,(short)Location.Y,0);
				_character.Show(null);
			}
		}

		private void onBookmark(object sender, AxAgentObjects._AgentEvents_BookmarkEvent bookmark)
		{
			if (bookmark.bookmarkID==100) _speechWait=false;
		}
		private string AgentCharacter
		{
			get
			{
				return RssUtils.RssKey.GetValue("Agent","Merlin").ToString();
			}

		}
	}
}
