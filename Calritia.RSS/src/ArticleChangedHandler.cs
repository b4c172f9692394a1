namespace Calritia.RSS
{
    /// <summary>
    /// Delegate that indicates that a news Article has changed
    /// </summary>
    /// <param name="sender">The feed that holds the article.</param>
    /// <param name="article">The article that changed.</param>
    public delegate void ArticleChangedHandler(INewsFeed sender, INewsArticle article);
}
