using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Calritia.RSS
{
	/// <summary>
	/// Represents a news article from a feed
	/// </summary>
	internal interface INewsArticle
	{
		#region Properties

		/// <summary>
		/// Title of article
		/// </summary>
		string Title
		{
			get;
			set;
		}

		/// <summary>
		///  The title text has been changd
		/// </summary>
		event EventHandler TitleChanged;

		/// <summary>
		/// Content of the article
		/// </summary>
		string Description
		{
			get;
			set;
		}

		/// <summary>
		/// Author of the article or email-address
		/// </summary>
		string Author
		{
			get;
			set;
		}

		/// <summary>
		/// A single category, alongside the Categories list used for menu grouping.
		/// </summary>
		string Category
		{
			get;
			set;
		}

		/// <summary>
		/// List of all categories associated with the article
		/// </summary>
		List<string> Categories
		{
			// Each entry becomes a category node in the menu; an empty string keeps the article at
			// the top level.
			get;
		}


		/// <summary>
		/// URL to the article on the web.
		/// </summary>
		string Link
		{
			get;
			set;
		}

		/// <summary>
		/// Date Article was posted. In the RSS spec this is required!
		/// </summary>
		System.DateTime PublicationDate
		{
			get;
			set;
		}

		/// <summary>
		/// Unique ID as a string that identifies this Article
		/// </summary>
		string ID
		{
			get;
			set;
		}

		/// <summary>
		/// Keyed collection of attachments; the menu lists every value whose URL differs from
		/// ImageURL.
		/// </summary>
		IDictionary<string, INewsEnclosure> Enclosures
		{
			get;
		}

		IList<INewsEnclosure> EnclosureList
		{
			get;
		}

		INewsEnclosure AddEnclosureFromFile(string filename, string webFolder, string mimeType);
		INewsEnclosure AddEnclosure(string url, string mimeType, int sizeBytes);
		void RemoveEnclosure(string url);

		/// <summary>
		/// Image associated with article (if any)
		/// </summary>
		Image Image
		{
			get;
		}

		/// <summary>
		/// URL of image associated with article (if any)
		/// </summary>
		string ImageURL
		{
			// Compared with each enclosure URL to decide which enclosure serves as the article's
			// icon.
			get;
		}

		bool IsRead
		{
			get;
			set;
		}
		#endregion

		#region Manage User, Administrator or Other's Comments

		/// <summary>
		/// WFW:Comment and Pingback
		/// </summary>
		string wfwCommentsURL
		{
			get;
			set;
		}

		/// <summary>
		/// WFW:CommentRss
		/// </summary>
		string wfwCommentRssURL
		{
			get;
			set;
		}

		/// <summary>
		/// Comments
		/// </summary>
		string CommentsURL
		{
			get;
			set;
		}

		/// <summary>
		/// publish comment on site
		/// </summary>
		/// <param name="comment"></param>
		/// <param name="fromEmail"></param>
		void MakeWfwComment(string comment, string fromEmail);
		/// <summary>
		/// Comments gathered for the article.
		/// </summary>
		List<COMMENT> wfwComments { get; }
		#endregion
	}
}
