/*
 * Holds one feed item's values, fixed when it is built, and serves its description either with
 * escaped markup decoded or also stripped of tags. The six-argument constructor sets an empty
 * enclosure list, while the seven-argument one stores the array it is given, and Enclosures
 * returns that same array.
 */
namespace Calritia.RSS
{
	using System;
	using System.Drawing;
	using System.Text;

	/// <summary>
	/// An immutable IRssItem interface. Detail only.
	/// </summary>
	internal sealed class RssItem : IRssItem 
	{
		private readonly Image _image;
		private readonly string _title;
		private readonly string _desc;
		private readonly string _link;
		private readonly DateTime _pubDate;
		private readonly string _category;
		private readonly string[] _encURL;

		public RssItem(Image image, string title, string desc, string link, DateTime publishDate, string category)
		{
			_image = image;
			_title = title;
			_desc = desc;
			_link = link;
			_pubDate = publishDate;
			_category = category;
			_encURL = new string[0];
		}

		public RssItem(Image image, string title, string desc, string link, DateTime publishDate, string category, string [] enclosure)
		{
			_image = image;
			_title = title;
			_desc = desc;
			_link = link;
			_pubDate = publishDate;
			_category = category;
			_encURL = enclosure;
		}

		public string Title 
		{
			get {return _title;}
		}

		public string Description
		{
			get {return UnXmlTheHtml ( _desc.Trim() );}
		}

		public string DescriptionText
		{
			// Decoding comes first so that tags escaped as &lt;b&gt; become real tags and are then
			// stripped; in the reverse order they would stay as text.
			get {return StripHTML ( UnXmlTheHtml ( _desc.Trim() ) );}
		}

		public string Link
		{
			get {return _link;}
		}

		public string [] Enclosures
		{
			get {return _encURL;}
		}

		public DateTime PublishDate
		{
			get {return _pubDate;}
		}

		public string Category
		{
			get {return _category;}
		}

		public Image AggregatorsImage  
		{
			get {return _image;}
		}

		public static string StripHTML(string html)
		{
			// Text outside tags lands at even indexes after splitting on both brackets: "a<b>c"
			// gives "a", "b", "c" and keeps "ac". An unmatched bracket shifts that parity.
			string [] textChunks = html.Split(new Char[] { '<', '>' });
			string res = "";
			for (int i = 0; i < textChunks.Length; i++)
				if (i % 2 == 0)
					res += textChunks[i];

			return res;
		}

		public static string UnXmlTheHtml (string xml)
		{
			string res = xml.Replace("&lt;", "<");
			res = res.Replace("&gt;", ">");
			res = res.Replace("&amp;", "&");
			// &amp; is decoded before &nbsp;, so "&amp;nbsp;" also ends as a space.
			res = res.Replace ("&nbsp;", " ");
			int end, pos, code;
			int start = 0;
			// Decimal character references are decoded one at a time; a reference with no closing
			// semicolon ends the loop, leaving it and any later references as they are.
			while (start < res.Length && (pos=res.IndexOf ("&#", start))>=0) 
			{
				end = res.IndexOf (";", pos);
				if (end < 0) break;
				// Only decimal references parse; hex forms like "&#x41;" fail TryParse and are
				// skipped past.
				string num = res.Substring (pos+2, end - pos - 2 );
				if (!int.TryParse(num, out code))
				{
					start = pos + 2;
					continue;
				}
				// The number is cast to one byte and read as ASCII, so "&#65;" gives "A"; Replace
				// rewrites every copy of that same reference at once.
				res = res.Replace("&#" + num + ";", Encoding.ASCII.GetString (new byte []{(byte)code}));
				// The string has just become shorter, so the scan resumes just before the replaced
				// spot.
				start = Math.Max(0, pos - 1);
			}
			return res;
		}
	}
}
