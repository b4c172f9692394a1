using System;

namespace Calritia.RSS
{
    /// <summary>
    /// A news article whose values can be changed.
    /// </summary>
    public interface IEditableNewsArticle : INewsArticle
    {
        /// <summary>
        /// Title of article
        /// </summary>
        new string Title { get; set; }

        /// <summary>
        /// Sets the category of the given domain; an empty name removes it.
        /// </summary>
        void SetCategory(string domain, string name);

        /// <summary>
        /// Attaches a file to the article.
        /// </summary>
        INewsEnclosure AddEnclosure(Uri url, string mimeType, int sizeBytes);

        /// <summary>
        /// Removes the attachment with the given URL.
        /// </summary>
        void RemoveEnclosure(Uri url);
    }
}
