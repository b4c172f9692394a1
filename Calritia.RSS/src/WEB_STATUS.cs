namespace Calritia.RSS
{
    /// <summary>
    /// Status of data retrieved from web
    /// </summary>
    public enum WEB_STATUS
    {
        /// <summary>
        /// No retrieval has been started.
        /// </summary>
        NotRetrieved = 0,

        /// <summary>
        /// The request has been sent and no answer has come yet.
        /// </summary>
        Retrieving,

        /// <summary>
        /// The answer has come and is being read.
        /// </summary>
        Processing,

        /// <summary>
        /// The download has finished and has been read.
        /// </summary>
        Retrieved,

        /// <summary>
        /// Only the copy cached on disk has been read.
        /// </summary>
        Local,

        /// <summary>
        /// Error is set apart at 99 so that it sorts after every progress state.
        /// </summary>
        Error = 99
    }
}
