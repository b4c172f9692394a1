using System;
using System.Collections.Generic;
using System.Xml;

namespace Calritia.RSS
{
    /// <summary>
    /// Encapsulates parsing a given stream of a RSS feed.     
    /// </summary>
    internal sealed class RssParser : IFeedParser
    {
        readonly XmlDocument _doc = new XmlDocument();
        readonly string _styleSheet = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="RssParser"/> class
        /// for the given stream.
        /// </summary>        
        public RssParser(string content)
        {
            _doc.LoadXml(content);

            // Takes the stylesheet href by text search and assumes it is in double quotes. Offset
            // 6 skips `href="`.
            int ix = content.IndexOf("<?xml-stylesheet ");
            if (ix >= 0)
            {
                int href = content.IndexOf("href=", ix);
                if (href > 0)
                {
                    int quote2 = content.IndexOf('"', href + 6);
                    _styleSheet = content.Substring(href + 6, quote2 - href - 6);
                }
            }
        }

        /// <summary>
        /// The RSS header for the parsed RSS 0.91/2.0 feed.
        /// </summary>
        public IDictionary<string, string> Header
        {
            get 
            {
                Dictionary<string, string> answer = new Dictionary<string,string>();
                XmlElement channel = (XmlElement) _doc.DocumentElement.SelectSingleNode("channel");


                // "" in the skip list never matches an element name. Items are skipped so only
                // channel fields go into the header.
                RecurseParse(answer, channel, "", "", "item");

                answer["Stylesheet"] = _styleSheet;

                return answer;
            }
        }

        /// <summary>
        /// Recursively parses the Xml tree.
        /// </summary>
        private void RecurseParse(Dictionary<string, string> answer, XmlElement parentNode, string prefix, params string[] skip)
        {
            foreach (XmlElement member in parentNode.SelectNodes("*"))
            {
                string name = member.Name;
                // The domain is added to the key so that categories with different domains do not
                // overwrite each other.
                if (member.GetAttribute("domain") != "")
                    name += "/" + member.GetAttribute("domain");
                // The first occurrence of a key wins, and later duplicates are ignored. Nested
                // elements become "parent/child" keys.
                if (Array.IndexOf(skip, name) < 0 && !answer.ContainsKey(prefix + name))
                {
                    if (member.SelectNodes("*").Count == 0)
                    {
                        // Empty leaf elements are left out, so the getters return "" through their
                        // missing-key branch.
                        if (member.InnerText != "")
                            answer.Add(prefix + name, member.InnerText);
                    }
                    else RecurseParse(answer, member, prefix + name + "/", skip);
                }
            }
        }

        /// <summary>
        /// All articles in the given RSS Feed. Articles are also known as <i>items</i> in the RSS terminology.
        /// </summary>
        public IList<INewsArticle> Articles(NewsFeed parentFeed)
        {
            List<INewsArticle> answer = new List<INewsArticle>();
            
            
            // Uses "//item" so it finds items both under channel (RSS 2.0) and under the root.
            foreach (XmlElement item in _doc.DocumentElement.SelectNodes("//item"))
            {
                Dictionary<string, string> values = new Dictionary<string,string>();

                RecurseParse(values, item, "", "", "enclosure");

                List<INewsEnclosure> enclosures = new List<INewsEnclosure>();
                foreach (XmlElement enc in item.SelectNodes("enclosure")) // Not xhtml standard but in practice we find this quite often
                    enclosures.Add(new NewsEnclosure(
                        new Uri(enc.GetAttribute("url")),
                        enc.GetAttribute("length") == "" ? 0 : long.Parse(enc.GetAttribute("length")),
                        enc.GetAttribute("type")));
                answer.Add(new EditableNewsArticle(parentFeed, values, enclosures));
            }

            return answer;
        }

    }
}
