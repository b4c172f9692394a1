/*
 * Turns Atom 0.3 feed text into RSS 2.0 XML using the stylesheet held in xsl. NormaliseToRss2
 * parses the input and writes the stylesheet to a temporary file so XslTransform can load it by
 * URL. It then runs the transform, strips every item element and returns the root's markup, so
 * callers get channel data only. UNLICENSED is a ready-made RSS item fragment kept alongside.
 */
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl; 
using System.IO;
using System.Collections;

namespace Calritia.RSS
{
	
	sealed class AtomAggregator
	{
		internal static string NormaliseToRss2(string xmlIn)
		{  
			XmlDocument doc = new XmlDocument();
			// With no resolver, loading does not fetch external resources such as a DTD.
			doc.XmlResolver = null;
			doc.LoadXml(xmlIn);
			XPathNavigator nav = doc.DocumentElement.CreateNavigator(); 

			XslTransform t=new XslTransform(); 

			string tempFile = Path.GetTempFileName();

			StreamWriter sw = new StreamWriter(tempFile,false);
			sw.Write(xsl);
			sw.Close();

			// The stylesheet's only root template matches atom:feed with version 0.3; other input
			// falls to XSLT's built-in rules, which output just its text.
			t.Load("file://"+tempFile);


			Stream ms = new MemoryStream(); 

			XmlDocument xd = new XmlDocument();
			// Transform returns a reader over the result, which xd parses; the null arguments pass
			// no stylesheet parameters and no resolver.
			xd.Load(t.Transform(nav, null, (XmlResolver)null));
			ArrayList al = new ArrayList();

			// Items are copied out first because the list from GetElementsByTagName is live and
			// would shrink while nodes are removed from it.
			foreach (XmlNode  xn in xd.GetElementsByTagName("item"))
				al.Add(xn);

			foreach (XmlNode xn in al)
				xn.ParentNode.RemoveChild(xn);

			// For a feed with three entries this yields an rss element whose channel holds at most
			// title, link, description, pubDate and docs, but no item elements.
			string ret = xd.DocumentElement.OuterXml;
			File.Delete(tempFile);
			return ret;
		}

		// used to transform an atom feed into an rss v2 feed
		static string xsl = 
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
				"<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:atom=\"http://purl.org/atom/ns#\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
				"	<xsl:output cdata-section-elements=\"description\" />" +
				"	<xsl:output method=\"xml\" version=\"1.0\" encoding=\"UTF-8\" indent=\"yes\"/>" +
				"	<xsl:template match=\"atom:feed[@version='0.3']\">" +
				"		<xsl:element name=\"rss\">" +
				"			<xsl:attribute name=\"version\">2.0</xsl:attribute>" +
				"			<xsl:element name=\"channel\">" +
				"				<xsl:apply-templates select=\"atom:title\"/>" +
				"				<xsl:apply-templates select=\"atom:link[@type='text/html']/@href\"/>" +
				"				<xsl:element name=\"description\">" +
				"					<xsl:value-of select=\"atom:tagline\"/>" +
				"				</xsl:element>" +
				"				<xsl:apply-templates select=\"atom:modified\"/>" +
				"				<xsl:element name=\"docs\">http://backend.userland.com/rss</xsl:element>" +
				"				<xsl:apply-templates select=\"atom:entry\"/>" +
				"			</xsl:element>" +
				"		</xsl:element>" +
				"	</xsl:template>" +
				"	<xsl:template match=\"atom:entry\">" +
				"		<xsl:element name=\"item\">" +
				"			<xsl:apply-templates select=\"atom:title\"/>" +
				"			<xsl:apply-templates select=\"atom:link[@type='text/html']/@href\"/>" +
				"			<xsl:element name=\"guid\">" +
				"				<xsl:attribute name=\"isPermaLink\">false</xsl:attribute>" +
				"				<xsl:value-of select=\"atom:id\"/>" +
				"			</xsl:element>" +
				"			<xsl:apply-templates select=\"atom:modified\"/>" +
				"			<xsl:element name=\"description\">" +
				"				<xsl:choose>" +
				"					<xsl:when test=\"atom:content[@mode='escaped']\">" +
				"						<xsl:value-of select=\"atom:content\" disable-output-escaping=\"yes\"/>" +
				"					</xsl:when>" +
				"					<xsl:otherwise>" +
				"						<xsl:copy-of select=\"atom:content/*\"/>" +
				"					</xsl:otherwise>" +
				"				</xsl:choose>" +
				"			</xsl:element>" +
				"		</xsl:element>" +
				"	</xsl:template>" +
				"	<xsl:template match=\"atom:title\">" +
				"		<xsl:element name=\"title\">" +
				"			<xsl:value-of select=\".\"/>" +
				"		</xsl:element>" +
				"	</xsl:template>" +
				"	<xsl:template match=\"atom:link[@type='text/html']/@href\">" +
				"		<xsl:element name=\"link\">" +
				"			<xsl:value-of select=\".\"/>" +
				"		</xsl:element>" +
				"	</xsl:template>" +
				"	<xsl:template match=\"atom:modified\">" +
				"		<xsl:element name=\"pubDate\">" +
				"			<xsl:value-of select=\".\"/>" +
				"		</xsl:element>" +
				"	</xsl:template>" +
				"	</xsl:stylesheet>";

		/// <summary>
		/// One RSS item in the same shape the stylesheet emits for an entry: title, link, a guid
		/// with isPermaLink false, and description.
		/// </summary>
		internal static string UNLICENSED =
				"<item>" +
				"	<title>Not Licensed to Read ATOM feeds</title>" +
				"	<link>http://www.Calritia.example/licence.htm</link>" +
				"	<guid isPermaLink=\"false\">Calritialicence</guid>" +
				"	<description>" +
				"		The free version of FeedTray only includes RSS v2 style news feeds.  This news feed is a ATOM style feed.  The ability to read ATOM style feeds can be purchased from our website." +
				"	</description></item>";
	}
}
