using System;
using System.Drawing;
using System.Collections.Generic;

namespace Calritia.RSS
{
	#region Delegates

	/// <summary>
	/// Delegate that indicates that a news Article has changed
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="article"></param>
	internal delegate void ArticleChangedHandler(INewsFeed sender, INewsArticle article);

	#endregion

	/// <summary>
	/// Possible states of registration of feed
	/// </summary>
	public enum REGISTRATION_STATUS
	{
		/// <summary>
		/// The status of whether the feed is validated or not has been deemed uninteresting
		/// </summary>
		NotChecked = -1,

		/// <summary>
		/// Feed server is currently contacted to determine registration (no Network is a longer version of NotChecked)
		/// </summary>
		Checking = 0,

		/// <summary>
		/// Feed is properly registered and validated
		/// </summary>
		Registered = 1,

		/// <summary>
		/// Feed is not registered
		/// </summary>
		NotRegistered = 2
	}

	/// <summary>
	/// Representation of a news feed
	/// </summary>
	/// <remarks>
	/// Data is binded automatically from the news feed returned by RSS URL where applicable 
	/// Implements the ability to publish new article and notify a feed provider that a new article has been read locally
	/// </remarks>
	internal interface INewsFeed : IAsyncWebObject
	{
		#region Properties

		/// <summary>
		/// Title of the feed
		/// </summary>
		string Title
		{
			get;
			set;
		}

		/// <summary>
		/// Description of the feed
		/// </summary>
		string Description
		{
			get;
			set;
		}

		/// <summary>
		/// Author of the feed or Contact Email-Address
		/// </summary>
		string Author
		{
			get;
			set;
		}

		/// <summary>
		/// Copyrights of the feed
		/// </summary>
		string Copyright
		{
			get;
			set;
		}

		/// <summary>
		/// Language the feed is referring to i.e "en-uk"
		/// </summary>
		string Language
		{
			get;
			set;
		}

		/// <summary>
		/// File path / URI to load image from or save image to
		/// </summary>
		string ImagePath
		{
			get;
			set;
		}

		/// <summary>
		/// Folder resource pack for images within feed
		/// </summary>
		string ImageFolder
		{
			get;
		}

		/// <summary>
		/// Image that can be associated with the feed, or loaded from URL provided by feed.
		/// </summary>
		Image Image
		{
			get;
		}

		/// <summary>
		/// True if you want the user to be able to delete the feed in the client app UI
		/// </summary>
		bool AllowUserToDeleteFeed
		{
			get;
			set;
		}
		#endregion

		#region Collections

		/// <summary>
		/// Collection of Articles associated with feed. Use with care, as feed cannot append or delete articles by default due to change
		/// being shared across individual client instances
		/// </summary>
		IDictionary<string, INewsArticle> Articles
		{
			// Keyed by article title; menu handlers look articles up by the title shown in the
			// item text.
			get;
		}

		/// <summary>
		/// Number of articles associated with feed
		/// </summary>
		int NumberArticles
		{
			// May differ from Articles.Count if implementations cap or filter.
			get;
		}

		/// <summary>
		/// Number of unread articles
		/// </summary>
		int NumberUnreadArticles
		{
			get;
		}

		/// <summary>
		/// Number of unread articles in category
		/// </summary>
		/// <param name="category">The category you wish to enquire about</param>
		/// <returns>The number of unread articles within the collection</returns>
		int NumberUnreadArticlesInCategory(string category);

		#endregion

		#region Events

		/// <summary>
		/// An image was retrieved from source
		/// </summary>
		event EventHandler ImageRetrieved;

		/// <summary>
		/// An article in the collection was changed
		/// </summary>
		event ArticleChangedHandler ArticleChanged;
		#endregion

		REGISTRATION_STATUS RegistrationStatus
		{
			// Anything other than Registered, including NotChecked and Checking, is treated as
			// unlicensed by the menu.
			get;
		}

		DateTime Expires
		{
			get;
		}

		#region Manipulators

		/// <summary>
		/// Add a new article to collection
		/// </summary>
		/// <param name="title">Title test of article</param>
		/// <param name="category">Comma seperated string of categories that are hierarchical in nature, separated by slashes</param>
		/// <returns>The new article that was created and added to the Article Collection</returns>
		INewsArticle AddNewArticle(string title, string category);

		/// <summary>
		/// Remove article from collection
		/// </summary>
		/// <param name="titleText">The exact title of the article to remove</param>
		void RemoveArticle(string titleText);

		/// <summary>
		/// Save this feed to the given filename as RSS 2.0 XML file
		/// </summary>
		/// <param name="filename"></param>
		void Save(string filename);

		/// <summary>
		/// Sorts the articles by date
		/// </summary>
		void SortArticlesByDate();
		#endregion

	}
}
