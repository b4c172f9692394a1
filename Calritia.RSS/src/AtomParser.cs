/*
 * Reads an Atom document into the flat string dictionaries that NewsFeed and EditableNewsArticle
 * consume. RecurseParse turns nested elements into slash-joined keys such as author/name. Header
 * runs it over the feed root while skipping entries, and Articles runs it once per entry with no
 * nesting. Both then copy a few Atom keys to the RSS names the rest of the library reads.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Calritia.RSS
{
    internal class AtomParser : IFeedParser
    {
        private XmlDocument _doc = new XmlDocument();

        public AtomParser(string content)
        {
            // LoadXml throws on malformed content, so a bad document fails here, before
            // NewsFeed.ParseContent assigns anything.
            _doc.LoadXml(content);
        }

        #region IFeedParser Members

        public IDictionary<string, string> Header
        {
            get
            {
                Dictionary<string, string> header = new Dictionary<string, string>();
                // Entries are skipped so that only channel-level data lands in the header. Depth
                // 99 lets nesting expand, so <author><name>X</name></author> becomes author/name =
                // X.
                RecurseParse(header, _doc.DocumentElement, "", new string[] { "", "entry" }, false, 99, 0);
                if (header.ContainsKey("subtitle")) header["description"] = header["subtitle"];
                // NewsFeed.ImagePath reads image/url, so an Atom icon becomes the feed image.
                if(header.ContainsKey("icon")) header["image/url"] = header["icon"];
                return header;
            }
        }

        public IList<INewsArticle> Articles(NewsFeed parentFeed)
        {
            List<INewsArticle> answer = new List<INewsArticle>();
            foreach (XmlElement entry in _doc.DocumentElement.SelectNodes("*"))
            {
                if (entry.Name == "entry")
                {
                    Dictionary<string, string> pairs = new Dictionary<string, string>();
                    // With maxLevels 0, every child counts as a leaf at level 0. Nested text is
                    // flattened into one value, so author holds the name and any email run
                    // together. expandAttr lets an empty link store its href.
                    RecurseParse(pairs, entry, "", new string[] { "", "enclosure" }, true, 0, 0);
                    // Atom entries get no enclosures from this parser; the list stays empty.
                    IList<INewsEnclosure> enc = new List<INewsEnclosure>();
                    if (pairs.ContainsKey("content")) pairs["description"] = pairs["content"];
                    if (pairs.ContainsKey("id")) pairs["guid"] = pairs["id"];

                    answer.Add(new EditableNewsArticle(parentFeed, pairs, enc));
                }
            }

            return answer;
        }

        /// <summary>
        /// The first occurrence of a key wins, and empty text is never stored; with expandAttr an
        /// empty element's href is stored instead. A domain attribute becomes part of the key, for
        /// example category/books.
        /// </summary>
        private void RecurseParse(Dictionary<string, string> answer, XmlElement parentNode, string prefix, string[] skip, bool expandAttr, int maxLevels, int level)
        {
            foreach (XmlElement child in parentNode.SelectNodes("*"))
            {
                string name = child.Name;
                if (child.GetAttribute("domain") != "")
                {
                    name += "/" + child.GetAttribute("domain");
                }
                if (Array.IndexOf(skip, name) < 0 && !answer.ContainsKey(prefix + name))
                {
                    if (child.SelectNodes("*").Count == 0 || level >= maxLevels)
                    {
                        if (child.InnerText != "")
                        {
                            answer.Add(prefix + name, child.InnerText);
                        }
                        else if (expandAttr && child.GetAttribute("href") != "")
                        {
                            // An Atom link gives its address in href.
                            answer.Add(prefix + name, child.GetAttribute("href"));
                        }
                    }
                    else
                    {
                        RecurseParse(answer, child, prefix + name + "/", skip, expandAttr, maxLevels, level + 1);
                    }
                }
            }
        }
        #endregion
    }
}
