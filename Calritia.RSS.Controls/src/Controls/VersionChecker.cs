/*
 * Downloads an XML version list, reports each app's name and version, and can download and launch
 * an update for a named app. The constructor wires the AsyncTextfile so that a finished download
 * is parsed into the shared XmlDocument and VersionsRetrieved is raised. Versions and
 * DownloadUpdate both read that document, and before any download is parsed it holds an empty
 * root, so neither finds any app.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Diagnostics;

namespace Calritia.RSS.Controls
{
	public class VersionChecker : System.ComponentModel.Component, System.ComponentModel.ISupportInitialize
	{
		public event EventHandler VersionsRetrieved;
		XmlDocument _doc;

		AsyncTextfile _async;

		public VersionChecker()
		{
			_async = new AsyncTextfile();
			_async.ObjectRetrieved += new EventHandler(_async_ObjectRetrieved);
			// With a null resolver, no external resources are fetched while loading. Loading
			// "<empty/>" gives DocumentElement a value, so Versions returns an empty dictionary
			// before retrieval instead of throwing.
			_doc = new XmlDocument();
			_doc.XmlResolver = null;
			_doc.LoadXml("<empty/>");
		}
		public VersionChecker(string versionFile):this()
		{
			this.VersionFile = versionFile;
		}

		public string VersionFile
		{
			get
			{
				return _async.URL;
			}
			set
			{
				_async.URL = value;
			}
		}


		public void Retrieve()
		{
			// A download starts only while the status is NotRetrieved; in any other status the
			// call does nothing.
			if(_async.Status == WebStatus.NotRetrieved)
			{
				_async.Retrieve();
			}
		}

		public IDictionary<string,string> Versions
		{
			get
			{
				Dictionary<string,string> vers = new Dictionary<string,string>();
				// Each app child of the root adds its name and version. If two share a name, the
				// later one wins.
				foreach(XmlElement el in _doc.DocumentElement.SelectNodes("app"))
				{
					vers[el.GetAttribute("name")] = el.GetAttribute("version");
				}
				return vers;
			}
		}

		public void DownloadUpdate(string app)
		{
			XmlElement el = null;
			foreach(XmlElement candidate in _doc.DocumentElement.SelectNodes("app"))
			{
				if(candidate.GetAttribute("name") == app)
				{
					el = candidate;
					break;
				}
			}
			if(el != null)
			{
				Uri patchURI = new Uri(el.GetAttribute("path"));
				string appFolder =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
					patchURI.Segments[patchURI.Segments.Length - 1]);

				WebClient client = new WebClient();
				client.DownloadFileCompleted +=new AsyncCompletedEventHandler(client_DownloadFileCompleted);

				// The third argument, the same path, comes back as UserState so the completion
				// handler can show and start the file.
				client.DownloadFileAsync(patchURI, 
					appFolder,
					appFolder );//pass in the filename we are downloading
			}
		}

		void client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			if(e.Error != null || e.Cancelled)
			{
				MessageBox.Show("The update could not be downloaded.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			DialogResult result = MessageBox.Show("An Update has been downloaded to " + e.UserState.ToString() + ".\r\nDo you want to install it now?",
				Application.ProductName,
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Question);
			if(result == DialogResult.Yes)
			{
				try
				{
					// The application exits only after the file has been started; if starting
					// fails, the message is shown and the application keeps running.
					Process.Start(e.UserState.ToString());
					Application.Exit();
				}
				catch(Exception exc)
				{
					MessageBox.Show("The update could not be started: " + exc.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}



		void _async_ObjectRetrieved(object sender, System.EventArgs e)
		{
			try
			{
				// If the text is not well-formed XML, the exception is caught and
				// VersionsRetrieved is not raised.
				_doc.LoadXml(_async.Text);
				if(this.VersionsRetrieved != null)
				{
					this.VersionsRetrieved(this, EventArgs.Empty);
				}
			}
			catch(Exception exc)
			{
				Debugger.WriteLine(exc.ToString());
			}
		}

		#region ISupportInitialize Members

		public void BeginInit()
		{
		
		}

		public void EndInit()
		{
		
		}
		#endregion
	}
}
