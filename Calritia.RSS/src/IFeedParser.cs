using System.Collections.Generic;

namespace Calritia.RSS
{
    /// <summary>
    /// Reads one feed format into the header values and articles of a NewsFeed.
    /// </summary>
    internal interface IFeedParser
    {
        /// <summary>
        /// The feed's own values, keyed by the RSS element names (title, description, image/url...).
        /// </summary>
        IDictionary<string, string> Header { get; }

        /// <summary>
        /// The articles of the feed, each belonging to the given parent.
        /// </summary>
        IList<INewsArticle> Articles(NewsFeed parentFeed);
    }
}
