/*
 * Downloads one shared advert feed and shows its adverts as tool strip menu items. MonthlyAdvert
 * starts the download in its static constructor on first use and passes the feed's completion on
 * through its static Retrieved event, with no sender. Each menu item subscribes in EndInit at run
 * time. Its handler moves itself onto the item's thread through the captured synchronization
 * context, then copies the chosen advert's title, author and description into the item and adds
 * one drop-down entry that opens the advert's link. The fixed advert is the first article whose
 * categories contain CATEGORY("default", "Fixed"), and the restricted advert is the first article
 * without it.
 */
using System;
using Calritia.RSS;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;

namespace Calritia.RSS.Controls
{
    /// <summary>
    /// Holds the one advert feed for the process; every member is static, so all menu items read
    /// the same articles and status.
    /// </summary>
    class MonthlyAdvert
    {
        /// <summary>
        /// The field initializer runs before the static constructor body, so the feed exists before
        /// it is subscribed to and retrieved.
        /// </summary>
        private static INewsFeed ADVERT = new NewsFeed(new Uri("http://www.vendor.example/MonthlyAdvert.php"), null);

        /// <summary>
        /// Raised with a null sender and null arguments; the menu items use the null sender to tell
        /// this call apart from the one they pass to their own thread.
        /// </summary>
        public static event EventHandler Retrieved;

        /// <summary>
        /// Runs once, on the first use of MonthlyAdvert, such as an item's EndInit subscribing to
        /// Retrieved. The handler is attached before Retrieve so that a completion raised during
        /// Retrieve is not missed.
        /// </summary>
        static MonthlyAdvert() 
        {
            ADVERT.ObjectRetrieved += new EventHandler(ADVERT_ObjectRetrieved);
            ADVERT.Retrieve();
       }

        /// <summary>
        /// Listeners read Status to learn whether the download succeeded.
        /// </summary>
        private static void ADVERT_ObjectRetrieved(object sender, EventArgs e)
        {
            if (Retrieved != null)
                Retrieved(null, null);
        }

        

        public static INewsArticle FixedAdvert
        {
            get 
            {
                // An empty dictionary returns null here; the loop alone would give the same
                // result.
                if (ADVERT.Articles.Count == 0)
                    return null;
                foreach (INewsArticle article in ADVERT.Articles)
                    if (article.Categories.Contains(new CATEGORY("default", "Fixed")))
                        return article;
                return null;
            }
        }

        /// <summary>
        /// Only the first non-fixed article is ever shown, and a feed whose articles are all fixed
        /// gives null.
        /// </summary>
        public static INewsArticle RestrictedAdvert
        {
            get 
            {
                if (ADVERT.Articles.Count == 0)
                    return null;
                foreach (INewsArticle article in ADVERT.Articles)
                    if (!article.Categories.Contains(new CATEGORY("default", "Fixed")))
                        return article;
                return null;
            }
        }

        /// <summary>
        /// Read by HasError and by the items before they copy an advert.
        /// </summary>
        internal static WEB_STATUS Status { get { return (ADVERT.Status); } }
    }

    /// <summary>
    /// Shows the fixed or the restricted advert, as IsFixedItem chooses; the text stays Fixed until
    /// an advert arrives.
    /// </summary>
    public class CalritiaAdvertMenuItem : ToolStripMenuItem, ISupportInitialize
    {
        public CalritiaAdvertMenuItem()
        {
            Text = "Fixed";
        }

        private bool _isFixedItem = true;

        /// <summary>
        /// True to show the fixed advert, false to show the restricted one.
        /// </summary>
        public bool IsFixedItem
        {
            get { return _isFixedItem; }
            set { _isFixedItem = value; }
        }

        private INewsArticle Advert
        {
            // Looked up again on every read, so each use in the handlers searches the feed anew;
            // null until an article of the chosen kind exists.
            get { return _isFixedItem ? MonthlyAdvert.FixedAdvert : MonthlyAdvert.RestrictedAdvert; }
        }

        /// <summary>
        /// The advert arrives on the download thread; the item is changed on the thread that made
        /// it, where its drop-down can be opened with the mouse.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>
        /// With a captured context this runs twice per completion: first on the raising thread,
        /// where it only passes the call on, then on the item's thread with the item as sender,
        /// where it updates the item.
        /// </summary>
        private void MonthlyAdvert_Retrieved(object sender, EventArgs e)
        {
            // MonthlyAdvert raises the event with no sender; the call passed on to the item's
            // thread has the item as its sender. (A check of the thread's current context would
            // pass it on again and again once the thread's message loop has installed another.)
            if (_context != null && sender != this)
            {
                // Send waits until the item's thread has run the update; with a null context the
                // handler goes on and updates the item on the raising thread.
                _context.Send(delegate { MonthlyAdvert_Retrieved(this, e); }, null);
                return;
            }
            // A feed with no article in the matching category leaves the item as it is.
            if (MonthlyAdvert.Status == WEB_STATUS.Retrieved && Advert != null) 
            {
                SetMainText(Advert.Title);
                SetToolTip(Advert.Author);
                // Clearing first means a repeated completion still leaves one drop-down entry.
                DropDownItems.Clear();
                DropDownItems.Add(Advert.Description, null, new EventHandler(Ad_Click));
                Tag = Advert;
            }
        }

        private void Ad_Click(object sender, EventArgs e)
        {
            // Looks the advert up again when clicked, rather than using the one kept in Tag.
            OpenLink(Advert.Link);
        }

        /// <summary>
        /// Only absolute http or https addresses reach Process.Start, which opens them with the
        /// system's default handler; relative, malformed or other-scheme links do nothing.
        /// </summary>
        private static void OpenLink(string link)
        {
            Uri uri;
            if (Uri.TryCreate(link, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(uri.AbsoluteUri);
        }

        /// <summary>
        /// All wiring waits for EndInit, after the designer code has set IsFixedItem.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
            // DesignMode keeps the designer from touching MonthlyAdvert, which would start the
            // download at design time; from here on the static event keeps a reference to the
            // item.
            if (!DesignMode)
            {
                MonthlyAdvert.Retrieved += new EventHandler(MonthlyAdvert_Retrieved);
                Paint += new PaintEventHandler(CalritiaAdvertMenuItem_Paint);
            }
        }

        private void CalritiaAdvertMenuItem_Paint(object sender, PaintEventArgs e)
        {
            // Copies the advert's image on the first paint after it becomes available; an item
            // that already has an image keeps it.
            if (Image == null && Advert != null)
                if (Advert.Image != null)
                    Image = Advert.Image;
        }

        public bool HasError 
        {
            get { return MonthlyAdvert.Status == WEB_STATUS.Error; }
        }

        delegate void TextHandler(string text);

        private void SetMainText(string text)
        {
            // When the owning tool strip's thread differs, the call is repeated there
            // synchronously; with no owner it runs here.
            if (Owner != null && Owner.InvokeRequired)
                Owner.Invoke(new TextHandler(SetMainText), text);
            else if (Text != text)
            {
                Text = text;
                // A changed text also rebuilds the font as regular, which drops any earlier bold
                // or italic style.
                Font = new Font(Font, FontStyle.Regular);
            }
        }

        private void SetToolTip(string text)
        {
            if (Owner != null && Owner.InvokeRequired)
                Owner.Invoke(new TextHandler(SetToolTip), text);
            else if (ToolTipText != text)
                ToolTipText = text;
        }
   }

    /// <summary>
    /// Works like CalritiaAdvertMenuItem with IsFixedItem false, but starts with the text
    /// Restricted.
    /// </summary>
    public class RestrictedAdvertItem : ToolStripMenuItem, ISupportInitialize
    {
        public RestrictedAdvertItem()
        {
            Text = "Restricted";
        }

        /// <summary>
        /// Null when the item is built on a thread without a context; the handler then updates the
        /// item on the raising thread.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>
        /// Same rules as CalritiaAdvertMenuItem, but for the restricted advert.
        /// </summary>
        private void MonthlyAdvert_Retrieved(object sender, EventArgs e)
        {
            // The feed's null sender sends the call on to the item's thread, which calls back with
            // the item as sender.
            if (_context != null && sender != this)
            {
                _context.Send(delegate { MonthlyAdvert_Retrieved(this, e); }, null);
                return;
            }
            if (MonthlyAdvert.Status == WEB_STATUS.Retrieved && MonthlyAdvert.RestrictedAdvert != null) 
            {
                SetMainText(MonthlyAdvert.RestrictedAdvert.Title);
                SetToolTip(MonthlyAdvert.RestrictedAdvert.Author);
                DropDownItems.Clear();
                DropDownItems.Add(MonthlyAdvert.RestrictedAdvert.Description, null, new EventHandler(Ad_Click));
                Tag = MonthlyAdvert.RestrictedAdvert;
            }
        }

        private void Ad_Click(object sender, EventArgs e)
        {
            // Reads the advert again when clicked.
            OpenLink(MonthlyAdvert.RestrictedAdvert.Link);
        }

        private static void OpenLink(string link)
        {
            Uri uri;
            if (Uri.TryCreate(link, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(uri.AbsoluteUri);
        }

        public void BeginInit()
        {
        }

        /// <summary>
        /// Subscribes only at run time; see CalritiaAdvertMenuItem.EndInit.
        /// </summary>
        public void EndInit()
        {
            if (!DesignMode)
            {
                MonthlyAdvert.Retrieved += new EventHandler(MonthlyAdvert_Retrieved);
                Paint += new PaintEventHandler(RestrictedAdvertItem_Paint);
            }
        }

        /// <summary>
        /// The image is set once, and only while the item has none.
        /// </summary>
        private void RestrictedAdvertItem_Paint(object sender, PaintEventArgs e)
        {
            if (Image == null && MonthlyAdvert.RestrictedAdvert != null)
                if (MonthlyAdvert.RestrictedAdvert.Image != null)
                    Image = MonthlyAdvert.RestrictedAdvert.Image;
        }

        public bool HasError
        {
            get { return MonthlyAdvert.Status == WEB_STATUS.Error; }
        }

        delegate void TextHandler(string text);

        private void SetMainText(string text)
        {
            if (Owner != null && Owner.InvokeRequired)
                Owner.Invoke(new TextHandler(SetMainText), text);
            else if (Text != text)
            {
                Text = text;
                Font = new Font(Font, FontStyle.Regular);
            }
        }

        private void SetToolTip(string text)
        {
            if (Owner != null && Owner.InvokeRequired)
                Owner.Invoke(new TextHandler(SetToolTip), text);
            else if (ToolTipText != text)
                ToolTipText = text;
        }
   }
}
