/*
 * Holds one news attachment's URL, byte size and MIME type in readonly fields. When the type is
 * omitted or empty, it is looked up in the Windows registry from the URL's file extension, and a
 * failed lookup leaves it empty. ToString shows the URL's last path segment.
 */
using System;

using Microsoft.Win32;
using System.IO;

namespace Calritia.RSS
{
    internal sealed class NewsEnclosure : INewsEnclosure
    {
        readonly Uri _url;
        readonly long _size;
        readonly string _mediaType;

        /// <summary>
        /// Size defaults to 0 when none is given.
        /// </summary>
        public NewsEnclosure(Uri url)
            : this(url, 0)
        {
        }
        public NewsEnclosure(Uri url, long size)
            : this(url, size, FindMimeType(Path.GetExtension(url.ToString())))
        {
        }
        /// <summary>
        /// A null mediaType is stored as null, since only "" triggers the lookup.
        /// </summary>
        public NewsEnclosure(Uri url, long size, string mediaType)
        {
            this._url = url;
            this._size = size;
            // An empty type falls back to the registry lookup by file extension.
            if (mediaType == "")
                mediaType = FindMimeType(Path.GetExtension(url.ToString()));
            this._mediaType = mediaType;
        }




        public Uri URL
        {
            get { return _url; }
        }

        public long Size
        {
            get { return _size; }
        }

        public string MediaType
        {
            get { return _mediaType; }
        }

        #region Static
        internal static string FindMimeType(string extension)
        {
            // Looks up the MIME type under HKEY_CLASSES_ROOT. It returns "" when the extension is
            // unknown or empty.
            RegistryKey rk = Registry.ClassesRoot.OpenSubKey(extension);
            if (rk != null)
            {
                // The using block closes the key's handle even though the return leaves the block
                // early.
                using (rk)
                    return rk.GetValue("Content Type", "").ToString();
            }
            return "";
        }
        #endregion

        #region Object Members

        public override string ToString()
        {
            if (URL != null)
            {
                int ix = URL.ToString().LastIndexOf("/");
                if (ix > -1)
                    return URL.ToString().Substring(ix + 1);
                else
                    return URL.ToString();
            }
            else
                return "";
        }

        #endregion
    }
}
