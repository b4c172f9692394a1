namespace Calritia.RSS
{
    /// <summary>
    /// A news feed whose articles can be added and changed, and which can be saved.
    /// </summary>
    public interface IEditableNewsFeed : INewsFeed
    {
        /// <summary>
        /// Add a new article to collection
        /// </summary>
        /// <param name="title">Title text of article</param>
        /// <returns>The new article that was created and added to the Article Collection</returns>
        IEditableNewsArticle AddNewArticle(string title);

        /// <summary>
        /// The article with the given title or ID, ready to be changed; null if there is none.
        /// </summary>
        IEditableNewsArticle EditArticle(string title);

        /// <summary>
        /// Save this feed back to where it was loaded from, as an RSS 2.0 XML file
        /// </summary>
        void Save();

        /// <summary>
        /// Save this feed to the given file or ftp URL as an RSS 2.0 XML file
        /// </summary>
        void SaveCopyAs(string dest);
    }
}
