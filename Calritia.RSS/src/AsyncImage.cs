using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace Calritia.RSS
{
    /// <summary>
    /// Images are shared per URL, so several feeds using the same icon download it only once.
    /// </summary>
    internal class AsyncImage : AsyncWebObject
    {
        /// <summary>
        /// The shared cache is a static dictionary with no locking and no eviction, so entries live
        /// for the whole process.
        /// </summary>
        private static IDictionary<Uri, AsyncImage> IMAGES = new Dictionary<Uri, AsyncImage>();

        private AsyncImage()
        {
        }

        public static AsyncImage Instance(Uri url)
        {
            if (IMAGES.ContainsKey(url))
                return IMAGES[url];

            AsyncImage answer = new AsyncImage();
            answer.URL = url;
            IMAGES[url] = answer;
            return answer;
        }

        protected override void ObjectSource(Stream data)
        {
            try
            {
                // On the failure path the stream is null and Status is Error, so no image is read.
                if (Status == WEB_STATUS.Processing)
                {
                    // A stream that cannot be decoded is only logged, and Image stays null. The
                    // image reads from a copy, because it needs its stream for as long as it lives
                    // and the response stream is closed after this call.
                    MemoryStream copy = new MemoryStream();
                    data.CopyTo(copy);
                    _img = Image.FromStream(copy);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
                Debug.WriteLine("URL: " + URL);
            }
        }

        private Image _img;

        /// <summary>
        /// Returns the image that has been retrieved.  Empty until it has downloaded.
        /// </summary>
        public Image Image
        {
            get
            {
                return _img;
            }
            set
            {
                _img = value;
            }
        }
    }
}
