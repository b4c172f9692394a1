using System;
using System.Collections.Generic;
using System.IO;

namespace Calritia.RSS
{
    /// <summary>
    /// A NewsArticle whose values can be changed.
    /// </summary>
    internal sealed class EditableNewsArticle : NewsArticle, IEditableNewsArticle
    {
        #region constructors

        /// <summary>
        /// Initializes an empty instance who has not been added to a feed.
        /// </summary>
        internal EditableNewsArticle(NewsFeed parent)
            : base(parent)
        { }

        /// <summary>
        /// Initializes an instance with a set of values
        /// </summary>
        /// <param name="parent">The NewsFeed that this article will belong to.</param>
        /// <param name="values">A collection of key,value attributes for the article</param>
        internal EditableNewsArticle(NewsFeed parent, IDictionary<string, string> values, IList<INewsEnclosure> enclosures)
            : base(parent, values, enclosures)
        { }

        #endregion

        public void SetCategory(string domain, string name)
        {
            // An empty name removes the category for that domain instead of storing a blank one.
            if (name == "")
            {
                if (_values.ContainsKey("category/" + domain))
                    _values.Remove("category/" + domain);
            }
            else
            {
                _values["category/" + domain] = name;
            }
        }

        public INewsEnclosure AddEnclosureFromFile(string filename, string webFolder)
        {
            return AddEnclosureFromFile(filename, webFolder, "");
        }

        public INewsEnclosure AddEnclosureFromFile(string filename, string webFolder, string mimeType)
        {
            if (!webFolder.EndsWith("/"))
                webFolder = webFolder + "/";
            // The size is the length of the local file as it is now, and the URL is the web folder
            // followed by its file name.
            return AddEnclosure(new Uri(webFolder + Path.GetFileName(filename)), mimeType, File.ReadAllBytes(filename).Length);
        }

        public INewsEnclosure AddEnclosure(Uri url, string mimeType, int sizeBytes)
        {
            INewsEnclosure enc = new NewsEnclosure(url, sizeBytes, mimeType);
            _enclosures.Add(enc);
            return enc;
        }

        public void RemoveEnclosure(Uri url)
        {
            foreach (INewsEnclosure enclosure in _enclosures)
            {
                // This compares Uri references, so an equal but separately built Uri does not
                // match.
                if (enclosure.URL == url)
                {
                    _enclosures.Remove(enclosure);
                    // The break is needed: removing inside a foreach and continuing would throw.
                    break;
                }
            }
        }
    }
}
