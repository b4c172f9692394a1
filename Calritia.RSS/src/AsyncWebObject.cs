using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace Calritia.RSS
{
    /// <summary>
    /// A delegate that requests a password for the server.
    /// </summary>
    /// <param name="url">The address to the server</param>
    /// <returns>The password</returns>
    public delegate string PasswordRequestHandler(Uri url);

    /// <summary>
    /// Base for objects fetched asynchronously from a URL. Status runs NotRetrieved, Retrieving,
    /// Processing, then Retrieved or Error, and ObjectRetrieved fires once the outcome is known.
    /// </summary>
    internal abstract class AsyncWebObject : IAsyncWebObject
    {
        protected WEB_STATUS _status = WEB_STATUS.NotRetrieved;

        private Uri _url;
        private WebRequest _request;

        private PasswordRequestHandler _password;

        /// <summary>
        /// Gets or sets the URL of the web object to be retreived.
        /// </summary>
        /// <exception cref="InvalidOperationException">Cannot change the URL once
        /// it has been used to start a retreival request</exception>
        public Uri URL
        {
            get { return _url; }
            set
            {
                // The URL is fixed once a request exists, because the response callback still
                // reads URL when it logs failures.
                if (_request != null)
                    throw new InvalidOperationException("Cannot change URL once request has been made");
                _url = value;
            }
        }

        /// <summary>
        /// Subclasses should override this method to store the retrieved object.  
        /// The method will be called in a background thread.
        /// </summary>
        /// <param name="data">The data returned from the request.  If the stream is null, the retrieval was 
        /// an error.</param>
        protected abstract void ObjectSource(Stream data);

        /// <summary>
        /// Starts retrieving the web object from the URL.  If it has already been retrieved,
        /// it will not do anything.  If it is retreiving now, it will not do anything.  To refresh,
        /// it is necessary to create a new object with the URL and call Retrieve on that.
        /// </summary>
        /// <exception cref="InvalidOperationException">No URL has yet been set.</exception>
        public virtual void Retrieve()
        {
            if (_url == null)
                throw new InvalidOperationException(string.Format("Cannot retrieve until a URL has been set"));

            // Only an active retrieval is skipped here. A finished object with status Retrieved or
            // Error starts a new request, which then fails at the URL setter only if a caller
            // changes the URL.
            if (_status == WEB_STATUS.Retrieving || _status == WEB_STATUS.Processing) return; // already been called

            SetStatus(WEB_STATUS.Retrieving);

            UriBuilder uri = new UriBuilder(_url);

            // A password is asked for only when the URL carries a user name and a handler is set;
            // otherwise the URL is used exactly as given.
            if (uri.UserName != "" && this.RequestPassword != null)
            {
                uri.Password = RequestPassword(_url);
            }

            _request = WebRequest.Create(uri.Uri);

            // The response is handled on a thread-pool thread, so status and retrieval events are
            // raised off the caller's thread.
            _request.BeginGetResponse(onResponded, this);
        }

        /// <summary>
        /// Retrieve the document from the specified URL.
        /// </summary>
        /// <param name="url">The URL to retrieve the object from.</param>
        /// <exception cref="InvalidOperationException">Cannot change the URL because
        /// a request has already been started</exception>
        public void Retrieve(Uri url)
        {
            URL = url;
            Retrieve();
        }

        /// <summary>
        /// Retrieve the document from the specified URL.
        /// </summary>
        /// <param name="url">The URL to retrieve the object from.</param>
        /// <param name="onRetrieved">The callback to call when the document has
        /// been retrieved.</param>
        /// <exception cref="InvalidOperationException">Cannot change the URL because
        /// a request has already been started</exception>
        public void Retrieve(Uri url, EventHandler onRetrieved)
        {
            URL = url;
            // This replaces every handler added through ObjectRetrieved rather than adding to
            // them.
            ObjectRetrievedEvent = onRetrieved;
            Retrieve();
        }

        private EventHandler ObjectRetrievedEvent;

        /// <summary>
        /// Registers or unregisters callbacks to be notified when
        /// the object has finished retreiving.
        /// </summary>

        public event EventHandler ObjectRetrieved
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ObjectRetrievedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ObjectRetrievedEvent -= value;
            }
        }

        private EventHandler StatusChangedEvent;

        public event EventHandler StatusChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                StatusChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                StatusChangedEvent -= value;
            }
        }

        /// <summary>
        /// Gets the status of the object: NotRetrieved, Retrieving, Processing, Retrieved or Error.
        /// </summary>
        /// <seealso>Status</seealso>
        public WEB_STATUS Status
        {
            get
            {
                return this._status;
            }
        }

        protected void SetStatus(WEB_STATUS status)
        {
            this._status = status;
            if (this.StatusChangedEvent != null)
            {
                this.StatusChangedEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on the background thread. Any failure, including one thrown by ObjectSource itself,
        /// leaves the status at Error and calls ObjectSource(null) a second time, so overrides must
        /// accept a null stream.
        /// </summary>
        private void onResponded(IAsyncResult result)
        {
            WebResponse response = null;
            try
            {
                response = _request.EndGetResponse(result);

                Stream st = response.GetResponseStream();

                // Processing is set before ObjectSource so subclasses can tell a real stream from
                // the failure call by checking Status.
                SetStatus(WEB_STATUS.Processing);
                ObjectSource(st);

                st.Close();

                SetStatus(WEB_STATUS.Retrieved);
            }
            catch(Exception e)
            {
                if (response != null)
                    response.Close();
                Debug.WriteLine(e.ToString());
                Debug.WriteLine("URL: " + URL);
                SetStatus(WEB_STATUS.Error);
                ObjectSource(null);
            }

            // This fires after both success and failure, so handlers must check Status to see
            // which happened.
            if (ObjectRetrievedEvent != null)
            {
                ObjectRetrievedEvent(this, new EventArgs());
            }
        }

        public PasswordRequestHandler RequestPassword
        {
            get { return this._password; }
            set { this._password = value; }
        }
    }
}
