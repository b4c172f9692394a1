using System.Xml;

namespace Calritia.RSS
{
    /// <summary>
    /// Stores a comment in the comment feed of an article.
    /// </summary>
    public struct COMMENT
    {
        /// <summary>
        /// The title of the comment.
        /// </summary>
        public string Title;

        /// <summary>
        /// The body of the comment containing the message.
        /// </summary>
        public string Description;

        /// <summary>
        /// The person who made the comment.
        /// </summary>
        public string Author;

        /// <summary>
        /// The publication date of the comment.
        /// </summary>
        public string PubDate;

        /// <summary>
        /// Creates a Comment structure from an XmlElement read from a comment feed.
        /// </summary>
        /// <param name="commentElement">The XmlElement holding the comment.</param>
        public COMMENT(XmlElement commentElement)
        {
            // Every field starts empty, so missing child elements give "" rather than null.
            Title = "";
            Description = "";
            Author = "";
            PubDate = "";

            XmlElement titleElement = (XmlElement)commentElement.SelectSingleNode("title");
            if (titleElement != null)
            {
                Title = titleElement.InnerText;
            }
            XmlElement descriptionElement = (XmlElement)commentElement.SelectSingleNode("description");
            if (descriptionElement != null)
            {
                Description = descriptionElement.InnerText;
            }
            XmlElement authorElement = (XmlElement)commentElement.SelectSingleNode("author");
            if (authorElement != null)
            {
                Author = authorElement.InnerText;
            }
            XmlElement pubDateElement = (XmlElement)commentElement.SelectSingleNode("pubDate");
            if (pubDateElement != null)
            {
                PubDate = pubDateElement.InnerText;
            }
        }
    }
}
