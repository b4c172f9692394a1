using System;

namespace Calritia.RSS
{
    /// <summary>
    /// Base interface for all Calritia.RSS object/interfaces that require some sort of Web access
    /// </summary>
    public interface IAsyncWebObject
    {
        /// <summary>
        /// Source URL to find data
        /// </summary>
        Uri URL { get; }

        /// <summary>
        /// Status of retrieved data from Web
        /// </summary>
        WEB_STATUS Status { get; }

        /// <summary>
        /// (Asynchronously) start Retrieving data from the URL
        /// </summary>
        void Retrieve();

        /// <summary>
        /// (Asynchronously) start Retrieving data from specific URI
        /// </summary>
        /// <param name="url">URL to retrieve data from</param>
        void Retrieve(Uri url);

        /// <summary>
        /// (Asynchronously) start retrieving data from specific URI and call a function when it is done
        /// </summary>
        /// <param name="url">URL to retrieve data from</param>
        /// <param name="onRetrieved">delegate function to call after retrieved</param>
        void Retrieve(Uri url, EventHandler onRetrieved);

        /// <summary>
        /// Raised once retrieval finishes, whether it succeeded or failed.
        /// </summary>
        event EventHandler ObjectRetrieved;

        /// <summary>
        /// Raised whenever Status changes.
        /// </summary>
        event EventHandler StatusChanged;
    }
}
