/*
 * Checks for newer application versions by downloading a version feed. Get hands out one shared
 * checker per URL, and Check starts the download unless one is already running. When the text
 * arrives it is written to a per-URL file under the application-data Calritia folder and read back
 * as a NewsFeed, and Version_Checked fires once that feed has been read. The indexer then turns
 * the first article whose title starts with an application name into a VersionInfo, parsed from
 * titles of the form "Name vX.Y".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Calritia.RSS
{
    public class VersionChecker
    {
        private readonly AsyncTextfile txt;
        private NewsFeed _version = null;

        #region Events
        public event EventHandler Version_Checked;
        #endregion

        #region Ctors
        private VersionChecker(Uri url)
        {
            txt = new AsyncTextfile();
            txt.URL = url;
            txt.ObjectRetrieved += new EventHandler(txt_ObjectRetrieved);

        }




        #endregion

        /// <summary>
        /// Checkers are shared per URL, so every caller using the same URL sees the same status and
        /// events.
        /// </summary>
        public static VersionChecker Get(Uri url)
        {
            lock (CHECKERS)
                if (!CHECKERS.ContainsKey(url))
                    CHECKERS[url] = new VersionChecker(url);
            return CHECKERS[url];
        }
        private static Dictionary<Uri, VersionChecker> CHECKERS = new Dictionary<Uri, VersionChecker>();

        #region Properties
        public Uri URL
        {
            get { return txt.URL; }
        }

        public void Check()
        {
            // Calls made while a download is in progress start no second one.
            if (txt.Status != WEB_STATUS.Processing && txt.Status != WEB_STATUS.Retrieving)
                txt.Retrieve();
        }

        public WEB_STATUS WebStatus
        {
            get{ return txt.Status; }
        }

        public VersionInfo this[string app]
        {
            get {
                // Returns VersionInfo.Empty until a download has been saved and parsed, and also
                // when no article title starts with app.
                if (txt.Status == WEB_STATUS.Retrieved)
                    if (_version != null)
                        foreach (INewsArticle  article in _version.Articles)
                            if (article.Title.StartsWith(app))
                                return new VersionInfo(article);
                return VersionInfo.Empty;
            }
        }
        #endregion

        void txt_ObjectRetrieved(object sender, EventArgs e)
        {
            MD5 md5 = MD5.Create();
            // The file name is the hex MD5 of the URL text, giving each URL its own cache file.
            string id = RegistrationChecker.BytesToHex(
                md5.ComputeHash(
                Encoding.ASCII.GetBytes(
                txt.URL.ToString())));
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dirpath = Path.Combine(root, "Calritia");
            string filepath = Path.Combine(dirpath, id + ".version");
            // The first check can end before anything else has made the Calritia directory.
            Directory.CreateDirectory(dirpath);
            File.WriteAllText(filepath, txt.Text);

            _version = new NewsFeed(new Uri("file://" + filepath),null);

            // Version_Checked waits until the saved file has been read, so the version can be
            // looked up as soon as it is raised.
            _version.ObjectRetrieved += delegate
            {
                if (Version_Checked != null)
                    Version_Checked(this, e);
            };
            _version.Retrieve();
        }
    }

    /// <summary>
    /// A struct for convenient access to the Version information contained within an RSS feed.
    /// </summary>
    public struct VersionInfo
    {
        public readonly string AppName;
        public readonly Version LatestVersion;
        public readonly string[] Features;
        public readonly string Link;
        public readonly string Author;
        public readonly bool RequiresRestart;

        internal VersionInfo(INewsArticle article)
        {
            string title = article.Title;
            int i = title.LastIndexOf("v");

            // Splits at the last "v" and drops the character before it; "FeedTray v1.2.3" gives
            // AppName "FeedTray" and version 1.2.3. A title with no "v" makes Substring throw.
            AppName = title.Substring(0, i-1);
            LatestVersion = new Version(title.Substring(i + 1));
            
            string desc = article.Description;
            // One feature per description line; blank lines are dropped.
            Features = desc.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Link = article.Link;
            Author = article.Author;
            RequiresRestart = false;
            // The last category with domain RequiresRestart decides, and only the exact name
            // "True" sets it.
            foreach (CATEGORY c in article.Categories)
                if (c.Domain == "RequiresRestart")
                    this.RequiresRestart = c.Name == "True";

        }

        public static VersionInfo Empty
        {
            get { return new VersionInfo(); }
        }

        /// <summary>
        /// True for a default-built value such as Empty; LatestVersion is not compared.
        /// </summary>
        public bool IsEmpty()
        {
            return AppName == null
                && Features == null
                && Link == null
                && Author == null
                && !RequiresRestart;
        }
    }
}
