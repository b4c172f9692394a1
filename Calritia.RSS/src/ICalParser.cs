/*
 * Turns iCalendar text into the same flat key/value dictionaries that the other feed parsers
 * build, giving a feed title and one article per distinct VEVENT. The constructor splits the text
 * into lines once, and Header and Articles each rescan those lines on every call. Articles tracks
 * the open event in a single dictionary: BEGIN:VEVENT starts it, property lines add keys such as
 * title, guid, pubDate and category/..., and END:VEVENT turns it into an EditableNewsArticle owned
 * by the given feed.
 */
using System.Collections.Generic;

namespace Calritia.RSS
{
    /// <summary>
    /// A minimal line-based reader for iCalendar. A line's name and parameters are split on ':'
    /// and ';'; its value is everything after the first ':'.
    /// </summary>
    internal sealed class ICalParser : IFeedParser
    {
        /// <summary>
        /// Set once by the constructor and only read afterwards, so Header and Articles can be
        /// called in any order and more than once.
        /// </summary>
        private readonly string[] _content;

        public ICalParser(string content)
        {
            // Lines end at '\n' or "\r\n"; folded continuation lines are not joined.
            this._content = content.Replace("\r\n", "\n").Split(new char[] { '\n' });
        }

        public IDictionary<string, string> Header
        {
            get
            {
                IDictionary<string, string> header = new Dictionary<string, string>();
                foreach (string line in _content)
                {
                    // Element 0 is the property name even when parameters follow, so
                    // "X-WR-CALNAME;X-A=b:Team" still matches and yields the title "Team".
                    string[] pair = line.Split(new char[] { ':', ';' });
                    if (pair[0] == "X-WR-CALNAME")
                    {
                        header["title"] = line.Substring(line.IndexOf(':') + 1);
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
            // Null means no event is open, and every property case ignores its line while it is
            // null.
            IDictionary<string, string> nextArticle = null;
            foreach (string line in _content)
            {
                string[] pair = line.Split(new char[] { ':', ';' });
                // A line with no ':' gets IndexOf -1, so its value is the whole line.
                string value = line.Substring(line.IndexOf(':') + 1);
                switch (pair[0])
                {
                    case "BEGIN":
                        // Other components, such as BEGIN:VALARM inside an event, leave the open
                        // dictionary in place, so handled properties inside them are added to the
                        // enclosing event.
                        if (value == "VEVENT")
                            nextArticle = new Dictionary<string, string>();
                        break;
                    case "END":
                        if (nextArticle != null)
                        {
                            // END lines for nested components like VALARM do not close the event.
                            if (value == "VEVENT")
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
                                        // An event with no title key is never counted as a
                                        // duplicate, so it is always added.
                                        if (nextArticle.ContainsKey("title") && ea.Title == nextArticle["title"])
                                        {
                                            alreadyCreated = true;
                                            break;
                                        }
                                    }
                                    if (!alreadyCreated)
                                    {
                                        // Each calendar article gets an empty enclosure list.
                                        created = new EditableNewsArticle(parentFeed, nextArticle, new List<INewsEnclosure>());
                                        answer.Add(created);
                                    }
                                }
                                // Lines after the event, such as a to-do's, belong to no article.
                                nextArticle = null;
                            }
                        }
                        break;
                    case "SUMMARY":
                        if (nextArticle != null)
                        {
                            // Dictionary.Add throws on a repeated key, such as a second SUMMARY in
                            // one event.
                            nextArticle.Add("title", value);
                            nextArticle.Add("description", value);
                        }
                        break;
                    case "DTSTART":
                        if (nextArticle != null)
                        {
                            // The value follows any parameters. For example 20240315T093000 gives
                            // "15/03 09:30", and the date-only 20240315 gives "15/03".
                            string startTime = value.Substring(6, 2) + "/" + value.Substring(4, 2);
                            // Values shorter than 8 characters make the Substring above throw
                            // ArgumentOutOfRangeException, and length 13 is the shortest text that
                            // holds hours and minutes.
                            if (value.Length >= 13)
                                startTime += " " + value.Substring(9, 2) + ":" + value.Substring(11, 2);
                            nextArticle.Add("category/Start Time", startTime);
                            // pubDate keeps the raw DTSTART text rather than the formatted start
                            // time.
                            nextArticle.Add("pubDate", value);
                        }
                        break;
                    // End times are recognised but not stored.
                    case "DTEND":
                        break;
                    case "LINK":
                        if (nextArticle != null)
                        {
                            nextArticle.Add("link", value);
                        }
                        break;
                    case "ORGANIZER":
                        if (nextArticle != null)
                        {
                            // For "ORGANIZER;CN=Host:mailto:x" element 1 is "CN=Host", giving
                            // author "Host"; without parameters, "ORGANIZER:mailto:x" falls to the
                            // last element, "x".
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
                            // The category/ prefix matches the category/domain keys the Atom
                            // parser builds, here with Location as the domain.
                            nextArticle.Add("category/Location", value);
                        }
                        break;
                    case "UID":
                        if (nextArticle != null)
                        {
                            nextArticle.Add("guid", value);
                        }
                        break;
                    case "CATEGORIES":
                        if (nextArticle != null)
                        {
                            string[] cats = value.Split(new char[] { ',' });
                            // Only the first of several comma-separated categories is kept.
                            nextArticle.Add("category/default", cats[0]);
                        }
                        break;
                }
            }

            // Articles keep the order in which their END:VEVENT lines appear.
            return answer;
        }
    }
}
