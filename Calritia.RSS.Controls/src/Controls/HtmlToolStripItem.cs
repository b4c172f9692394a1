using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// A menu entry for an article's description, which feeds often write in HTML. It shows the
    /// text of the description without its markup.
    /// </summary>
    public class HtmlToolStripItem : ToolStripMenuItem
    {
        public HtmlToolStripItem(string html, Image image, EventHandler onClick)
            : base(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), image, onClick)
        {
        }
    }
}
