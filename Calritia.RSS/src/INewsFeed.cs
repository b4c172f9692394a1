using System;
using System.Collections.Generic;
using System.Drawing;

namespace Calritia.RSS
{
    /// <summary>
    /// Representation of a news feed
    /// </summary>
    /// <remarks>
    /// Data is binded automatically from the news feed returned by RSS URL where applicable
    /// </remarks>
    public interface INewsFeed : IAsyncWebObject
    {
        /// <summary>
        /// Title of the feed
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Image that can be associated with the feed, or loaded from URL provided by feed.
        /// </summary>
        Image Image { get; }

        /// <summary>
        /// The article with the given title or ID, or null.
        /// </summary>
        INewsArticle this[string title] { get; }

        /// <summary>
        /// Articles associated with feed
        /// </summary>
        IList<INewsArticle> Articles { get; }

        /// <summary>
        /// Number of unread articles
        /// </summary>
        int NumberUnreadArticles { get; }

        /// <summary>
        /// Number of unread articles in category
        /// </summary>
        /// <param name="category">The category you wish to enquire about</param>
        int NumberUnreadArticlesInCategory(CATEGORY category);

        /// <summary>
        /// Marks every article of the feed as read.
        /// </summary>
        void MarkAllRead();

        /// <summary>
        /// An image was retrieved from source
        /// </summary>
        event EventHandler ImageRetrieved;

        /// <summary>
        /// An article in the collection was changed
        /// </summary>
        event ArticleChangedHandler ArticleChanged;

        /// <summary>
        /// The number of unread articles has changed
        /// </summary>
        event EventHandler UnreadCountChanged;

        /// <summary>
        /// When the registration of the feed runs out.
        /// </summary>
        DateTime Expires { get; }

        /// <summary>
        /// Anything other than Registered, including NotChecked and Checking, is treated as
        /// unlicensed.
        /// </summary>
        REGISTRATION_STATUS RegistrationStatus { get; }

        /// <summary>
        /// Status of the feed's download.
        /// </summary>
        WEB_STATUS WebStatus { get; }

        /// <summary>
        /// Checks the registration for the given email, then starts the download.
        /// </summary>
        /// <param name="registrationEmail">The email of the company that registered the feed.</param>
        void Retrieve(string registrationEmail);

        /// <summary>
        /// Checks the registration again for another email.
        /// </summary>
        void ChangeRegistrationEmail(string registrationEmail);
    }
}
