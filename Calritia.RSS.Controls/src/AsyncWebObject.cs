using System;
using System.Net;
using System.Diagnostics;
using System.IO;

namespace Calritia.RSS
{
	/// <summary>
	/// Base class which is fundamentally an HTTPWebRequest allowing webobjects to load asynchronously
	/// </summary>
	internal abstract class AsyncWebObject : IAsyncWebObject
	{
		string _url;
		WebRequest _request;

		/// <summary>
		/// Url of the object
		/// </summary>
		public string URL
		{
			get
			{
				return _url;
			}
			set
			{
				// The URL is locked once a request exists, so a retrieval started here keeps the
				// same address.
				if(_request!=null)
					throw new InvalidOperationException("Cannot change URL once request has been made");
				_url = value;
			}
		}

		/// <summary>
		/// Retrieve the object
		/// </summary>
		public virtual void Retrieve()
		{
			if(_url==null)
				throw new InvalidOperationException("Cannot retrieve until a URL has been set");

			// A fetch already in progress is not restarted. A later call after it finishes starts
			// a new request.
			if(_status!=WebStatus.Retrieving)
			{
				_status = WebStatus.Retrieving;
				_request = WebRequest.Create(_url);
				_request.BeginGetResponse(new AsyncCallback(onResponded), this);
			}
		}

		/// <summary>
		/// Retrieve a specified URL
		/// </summary>
		/// <param name="url"></param>
		public void Retrieve(string url)
		{
			URL = url;
			Retrieve();
		}

		/// <summary>
		/// Retrieve a specified URL
		/// </summary>
		/// <param name="url"></param>
		public void Retrieve(string url, EventHandler onRetrieved)
		{
			URL = url;
			// This replaces every handler attached through ObjectRetrieved; it does not add
			// another.
			_objectRetrievedHandlers = onRetrieved;
			Retrieve();
		}

		private EventHandler _objectRetrievedHandlers;//Holds the delegates to attach to events of object retrieved
		/// <summary>
		/// Abstract handler for object retrieved events
		/// </summary>
		public event EventHandler ObjectRetrieved
		{
			add{_objectRetrievedHandlers+=value;}
			remove{_objectRetrievedHandlers-=value;}
		}


		/// <summary>
		/// Abstract method to populate the object
		/// </summary>
		/// <param name="data"></param>
		protected abstract void ObjectSource(Stream data);

		/// <summary>
		/// Runs on a thread-pool thread, so handlers raised from here must marshal to the UI thread
		/// themselves.
		/// </summary>
		private void onResponded(IAsyncResult result)
		{
			try
			{
				WebResponse response = _request.EndGetResponse(result);
				Stream responseStream = response.GetResponseStream();
				// The status is set to Retrieved before ObjectSource runs, because subclasses
				// decide what to read from it.
				_status = WebStatus.Retrieved;
				ObjectSource(responseStream);
				responseStream.Close();
				
			}
			catch(Exception e)
			{
				Debug.WriteLine(e.ToString());
				_status = WebStatus.Error;
				// On failure ObjectSource gets null with Error status, so overrides must check the
				// status before reading.
				ObjectSource(null);
			}

			// Listeners are notified after success and after failure alike. They should check
			// Status.
			if(_objectRetrievedHandlers!=null)
				_objectRetrievedHandlers(this, new EventArgs());
		}

		/// <summary>
		/// Holds the web objet's status
		/// </summary>
		protected WebStatus _status = WebStatus.NotRetrieved;

		/// <summary>
		/// Represent the status of a webobject
		/// </summary>
		public WebStatus Status
		{
			get
			{
				return _status;
			}
		}

	}


}
