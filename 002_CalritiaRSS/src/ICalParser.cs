using System.Collections.Generic;

namespace Calritia.RSS
{
    /// <summary>
    /// A minimal line-based reader for iCalendar. Splitting on both ':' and ';' means parameters
    /// shift values into later fields, and a value containing ':' is cut at that point.
    /// </summary>
    internal sealed class ICalParser : IFeedParser
    {
        private readonly string[] _content;

        public ICalParser(string content)
        {
            // Lines end only at '\n'; a trailing '\r' stays on the last field, and folded
            // continuation lines are not joined.
            this._content = content.Split(new char[] { '\n' });
        }

        public IDictionary<string, string> Header
        {
            get
            {
                IDictionary<string, string> header = new Dictionary<string, string>();
                foreach (string line in _content)
                {
                    string[] pair = line.Split(new char[] { ':', ';' });
                    // Throws IndexOutOfRangeException if this key appears with no separator after
                    // it.
                    if (pair[0] == "X-WR-CALNAME")
                    {
                        header["title"] = pair[1];
                        // Only the first calendar name is used.
                        break;
                    }
                }
                return header;
            }
        }

        public IList<INewsArticle> Articles(NewsFeed parentFeed)
        {
            IList<INewsArticle> answer = new List<INewsArticle>();
            IDictionary<string, string> nextArticle = null;
            foreach (string line in _content)
            {
                string[] pair = line.Split(new char[] { ':', ';' });
                switch (pair[0])
                {
                    case "BEGIN":
                        if (pair[1] == "VEVENT")
                            nextArticle = new Dictionary<string, string>();
                        break;
                    case "END":
                        if (nextArticle != null)
                        {
                            if (pair[1] == "VEVENT")
                            {
                                // Events are dropped when they have the same title as one already
                                // added, so repeated meetings show only once.
                                if (nextArticle.Count > 0)
                                {
                                    // check if we already have this event
                                    bool alreadyCreated = false;
                                    INewsArticle created = null;
                                    foreach (INewsArticle ea in answer)
                                    {
                                        if (nextArticle.ContainsKey("title") && ea.Title == nextArticle["title"])
                                        {
                                            alreadyCreated = true;
                                            break;
                                        }
                                    }
                                    if (!alreadyCreated)
                                    {
                                        created = new EditableNewsArticle(parentFeed, nextArticle, new List<INewsEnclosure>());
                                        answer.Add(created);
                                    }
                                }
                            }
                        }
                        break;
                    case "SUMMARY":
                        if (nextArticle != null)
                        {
                            // Dictionary.Add throws on a repeated key, such as a second SUMMARY in
                            // one event.
                            nextArticle.Add("title", pair[1]);
                            nextArticle.Add("description", pair[1]);
                        }
                        break;
                    case "DTSTART":
                        if (nextArticle != null)
                        {
                            // The last field holds the date after any parameters. For example
                            // 20240315T093000 gives "15/03 09:30". A date-only value shorter than
                            // 13 characters throws.
                            string date = pair[pair.Length - 1];
                            string startTime = date.Substring(6, 2) + "/" + date.Substring(4, 2) + " " + date.Substring(9, 2) + ":" + date.Substring(11, 2);
                            nextArticle.Add("category/Start Time", startTime);
                            // pubDate takes field 1, which is a parameter rather than the date
                            // when parameters are present.
                            nextArticle.Add("pubDate", pair[1]);
                        }
                        break;
                    case "DTEND":
                        break;
                    case "LINK":
                        if (nextArticle != null)
                        {
                            nextArticle.Add("link", pair[1]);
                        }
                        break;
                    case "ORGANIZER":
                        if (nextArticle != null)
                        {
                            if (pair[1].StartsWith("CN="))
                            {
                                nextArticle.Add("author", pair[1].Substring(3));
                            }
                            else
                            {
                                nextArticle.Add("author", pair[pair.Length - 1]);
                            }
                        }
                        break;
                    case "LOCATION":
                        if (nextArticle != null)
                        {
                            nextArticle.Add("category/Location", pair[1]);
                        }
                        break;
                    case "UID":
                        if (nextArticle != null)
                        {
                            nextArticle.Add("guid", pair[1]);
                        }
                        break;
                    case "CATEGORIES":
                        if (nextArticle != null)
                        {
                            string[] cats = pair[1].Split(new char[] { ',' });
                            // Only the first of several comma-separated categories is kept.
                            nextArticle.Add("category/default", cats[0]);
                        }
                        break;
                }
            }

            return answer;
        }
    }
}
