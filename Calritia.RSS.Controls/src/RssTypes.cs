/*
 * Holds the XPath strings used to read feed formats: RssType declares the fields, and each
 * subclass's constructor fills them for one format.
 */
namespace Calritia.RSS
{
	class RssType
	{
		public string FEED_ELEMENT;
		public string TITLE_PATH;
		public string DESCRIPTION_PATH;
		public string CATEGORY_PATH;
		public string ITEM_PATH;
		public string PUBLICATION_DATE_PATH;
		public string IMAGE_PATH;
			
		public string ITEM_TITLE;
		public string ITEM_LINK;
		public string ITEM_DESCRIPTION;
		public string ITEM_CATEGORY;
		public string ITEM_GUID;
		public string ITEM_ENCL_URL;
		public string ITEM_ENCL_TYPE;
		public string ITEM_ENCL_LENGTH;
	}

	

	sealed class RdfType : RssType 
	{
		public RdfType()
		{
			FEED_ELEMENT = "rdf:RDF";
			TITLE_PATH = "//channel/title";
			// The second child of any child element of the context node.
			DESCRIPTION_PATH = "*/*[2]";
			CATEGORY_PATH = "//item/dc:subject";
			ITEM_PATH = "item";
			// Paths with the dc prefix resolve only with a namespace mapping for dc.
			PUBLICATION_DATE_PATH = "dc:date";
			IMAGE_PATH = "//channel/image/url";

			// ITEM_GUID is not set here, so it stays null for this format.
			ITEM_TITLE="title";
			ITEM_DESCRIPTION="description";
			ITEM_LINK = "link";
			ITEM_CATEGORY="dc:subject";
			ITEM_ENCL_URL = "enclosure/@url";
			ITEM_ENCL_TYPE = "enclosure/@type";
			ITEM_ENCL_LENGTH = "enclosure/@length";
		}
	}

	sealed class Rss2Type : RssType 
	{
		public Rss2Type()
		{
			FEED_ELEMENT = "feed";
			TITLE_PATH = "//channel/title";
			DESCRIPTION_PATH = "//channel/description";
			CATEGORY_PATH = "//category";
			// Item paths here are absolute from the document, where RdfType uses a child step.
			ITEM_PATH = "//item";
			PUBLICATION_DATE_PATH = "pubDate";
			IMAGE_PATH = "//channel/image/url";

			ITEM_TITLE="title";
			ITEM_DESCRIPTION="description";
			ITEM_LINK = "link";
			ITEM_CATEGORY="category";
			ITEM_GUID="guid";
			ITEM_ENCL_URL = "enclosure/@url";
			ITEM_ENCL_TYPE = "enclosure/@type";
			ITEM_ENCL_LENGTH = "enclosure/@length";
		}
	}
	
}
