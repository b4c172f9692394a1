using System.IO;

namespace Calritia.RSS
{
    /// <summary>
    /// Holds the downloaded body as text. Text stays null until a download succeeds.
    /// </summary>
    internal class AsyncTextfile : AsyncWebObject
    {
        private string _txt;

        /// <summary>
        /// An all-purpose tag for identifying the downloaded file.  
        /// Not used by the library.
        /// </summary>
        public object Tag;

        /// <summary>
        /// Override from base class, and store the downloaded text.
        /// </summary>
        /// <param name="data">The downloaded data</param>
        protected override void ObjectSource(System.IO.Stream data)
        {
            switch (Status)
            {
                // Only the Processing state reads the stream. The null-stream failure call falls
                // through and leaves the previous text in place.
                case WEB_STATUS.Processing:
                    StreamReader reader = new StreamReader(data);
                    _txt = reader.ReadToEnd();
                    reader.Close();
                    break;
            }
        }

        /// <summary>
        /// The downloaded file as a string.
        /// </summary>
        public string Text
        {
            get
            {
                return _txt;
            }
        }
    }
}
