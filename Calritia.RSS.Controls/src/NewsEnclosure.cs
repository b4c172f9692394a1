/*
 * Exposes an RSS enclosure element's url, length and type attributes, reading them from the
 * element on each access.
 */
using System;
using System.Xml;

namespace Calritia.RSS
{
    internal class NewsEnclosure : INewsEnclosure
    {
        private readonly XmlElement _element;

        public NewsEnclosure(XmlElement enclosureElement)
        {
            _element = enclosureElement;
        }

        public string URL { get { return _element.GetAttribute("url"); } }
        public long Size
        {
            get
            {
                long retVal;
                // A length of 2048 gives 2048; a missing attribute yields an empty string that
                // fails to parse, so Size is 0, as it is for text or for values beyond the range
                // of long.
                try { retVal = long.Parse(_element.GetAttribute("length")); }
                catch (Exception) { retVal = 0; }

                return retVal;
            }
        }
        public string MediaType
        {
            get { return _element.GetAttribute("type"); }
        }

        public override string ToString()
        {
            return (URL);
        }
    }
}
