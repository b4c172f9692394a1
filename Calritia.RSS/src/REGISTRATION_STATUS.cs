namespace Calritia.RSS
{
    /// <summary>
    /// Possible states of registration of feed
    /// </summary>
    public enum REGISTRATION_STATUS
    {
        /// <summary>
        /// The status of whether the feed is validated or not has been deemed uninteresting
        /// </summary>
        NotChecked = -1,

        /// <summary>
        /// Feed server is currently contacted to determine registration (no Network is a longer version of NotChecked)
        /// </summary>
        Checking = 0,

        /// <summary>
        /// Feed is properly registered and validated
        /// </summary>
        Registered = 1,

        /// <summary>
        /// Feed is not registered
        /// </summary>
        NotRegistered = 2
    }
}
