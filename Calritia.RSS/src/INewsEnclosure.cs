using System;

namespace Calritia.RSS
{
    /// <summary>
    /// Represents an downloadable file attachement i.e. Media/MP3 file
    /// </summary>
    public interface INewsEnclosure
    {
        /// <summary>
        /// Where the file can be downloaded from.
        /// </summary>
        Uri URL { get; }

        /// <summary>
        /// Size in bytes, held as long so files larger than 2 GB fit.
        /// </summary>
        long Size { get; }

        /// <summary>
        /// The MIME type of the file, e.g. audio/mpeg.
        /// </summary>
        string MediaType { get; }
    }
}
