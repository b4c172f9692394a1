using System;
using System.Collections.Generic;
using System.Drawing;

namespace Calritia.RSS
{
    /// <summary>
    /// Represents a news article from a feed
    /// </summary>
    public interface INewsArticle
    {
        /// <summary>
        /// Title of article
        /// </summary>
        string Title { get; }

        /// <summary>
        ///  The title text has been changd
        /// </summary>
        event EventHandler TitleChanged;

        /// <summary>
        /// Content of the article
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Author of the article or email-address
        /// </summary>
        string Author { get; }

        /// <summary>
        /// List of all categories associated with the article
        /// </summary>
        IList<CATEGORY> Categories { get; }

        /// <summary>
        /// URL to the article on the web.
        /// </summary>
        string Link { get; }

        /// <summary>
        /// Date Article was posted. In the RSS spec this is required!
        /// </summary>
        DateTime PublicationDate { get; }

        /// <summary>
        /// Unique ID as a string that identifies this Article
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Attachments of the article.
        /// </summary>
        IList<INewsEnclosure> Enclosures { get; }

        /// <summary>
        /// Image associated with article (if any)
        /// </summary>
        Image Image { get; }

        /// <summary>
        /// The image has been downloaded.
        /// </summary>
        event EventHandler ImageChanged;

        /// <summary>
        /// URL of image associated with article (if any)
        /// </summary>
        Uri ImageURL { get; }

        /// <summary>
        /// Whether the article has been read; setting it marks the article read.
        /// </summary>
        bool IsRead { get; set; }

        /// <summary>
        /// IsRead has changed.
        /// </summary>
        event EventHandler IsReadChanged;

        /// <summary>
        /// WFW:Comment and Pingback
        /// </summary>
        string wfwCommentsURL { get; }

        /// <summary>
        /// WFW:CommentRss
        /// </summary>
        string wfwCommentRssURL { get; }

        /// <summary>
        /// Comments
        /// </summary>
        string CommentsURL { get; }

        /// <summary>
        /// publish comment on site
        /// </summary>
        void MakeWfwComment(string comment, string fromEmail);

        /// <summary>
        /// Comments gathered for the article; null until RefreshWfwComments has loaded them.
        /// </summary>
        IList<COMMENT> wfwComments { get; }

        /// <summary>
        /// Starts loading the comments from wfwCommentRssURL.
        /// </summary>
        void RefreshWfwComments();

        /// <summary>
        /// wfwComments has been loaded.
        /// </summary>
        event EventHandler wfwCommentsChanged;
    }
}
