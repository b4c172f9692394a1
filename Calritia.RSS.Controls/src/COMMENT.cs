/*
 * Holds the title, description, author and publication date of one comment taken from an XML
 * element. Each field is the inner text of the first child element with the matching name, or an
 * empty string when there is no such child.
 */
using System.Xml;

namespace Calritia.RSS
{
	struct COMMENT
	{
		public string Title;
		public string Description;
		public string Author;
		public string PubDate;

		/// <summary>
		/// Load a comment from an xml element
		/// </summary>
		/// <param name="commentElement"></param>
		public COMMENT(XmlElement commentElement)
		{
			// All four fields start empty because a struct constructor must assign every field; a
			// field is overwritten only when its element exists.
			Title = "";
			Description = "";
			Author = "";
			PubDate = "";
			
			XmlElement title = (XmlElement)commentElement.SelectSingleNode("title");
			if(title!=null)
				Title = title.InnerText;
				
			XmlElement description = (XmlElement)commentElement.SelectSingleNode("description");
			if(description!=null)
				Description = description.InnerText;
				
				XmlElement author = (XmlElement)commentElement.SelectSingleNode("author");
			if(author!=null)
				Author = author.InnerText;
				
			XmlElement pubDate = (XmlElement)commentElement.SelectSingleNode("pubDate");
			if(pubDate!=null)
				PubDate = pubDate.InnerText;
	
		}
	}
}
