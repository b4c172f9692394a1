namespace Calritia.RSS
{
    /// <summary>
    /// Represents a category of a NewsArticle.
    /// </summary>
    public struct CATEGORY
    {

        /// <summary>
        /// Name of category, e.g. string.Empty.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Domain of category, e.g. http://www.blah.org/.
        /// </summary>
        public readonly string Domain;

        /// <summary>
        /// Base Constructor for a Category.
        /// </summary>
        /// <param name="domain">Domain of category, e.g. http://www.blah.org/.</param>
        /// <param name="name">Name of category, e.g. string.Empty.</param>
        public CATEGORY(string domain, string name)
        {
            this.Name = name;
            this.Domain = domain;
        }
    }
}
