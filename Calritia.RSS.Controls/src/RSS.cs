using System.Windows.Forms;

namespace Calritia.RSS
{
	#region Enumerations
	/// <summary>
	/// An enumeration of the various actions that can happen when an <see cref="RssItem"/> in a 
	/// <see cref="MessageBox"/> changes. When creating a MessageBox, the NewItemAction property determines which action, if any, 
	/// happens when a new <see cref="RssItem"/> is added.
	/// </summary>
	public enum ITEM_ACTION
	{
		/// <summary>
		/// Nothing happens when a new <see cref="RssItem"/> is added
		/// </summary>
		Nothing			= 0,
		/// <summary>
		/// The Title bar of the <see cref="MessageBox"/> flashes
		/// </summary>
		Flash			= 1,
		/// <summary>
		/// The <see cref="MessageBox"/> pops up
		/// </summary>
		Show			= 2
	}

	/// <summary>
	/// An enumeration of the possible states for an <see cref="Aggregator"/>, that tell the <see cref="Aggregator"/> when to fetch a new 
	/// <see cref="RssChannel"/>.
	/// </summary>
	public enum REQUEST_STATUS
	{
		/// <summary>
		/// The URL for the <see cref="RssChannel"/> is not set
		/// </summary>
		NoURL			= 0,
		/// <summary>
		/// The <see cref="RssChannel"/> has not been updated before
		/// </summary>
		NotUpdated		= 1,
		/// <summary>
		/// The <see cref="RssChannel"/> is being updated right now
		/// </summary>
		Fetching		= 2,
		/// <summary>
		/// The <see cref="RssChannel"/> is ready to be updated
		/// </summary>
		Ready			= 3,
		/// <summary>
		/// An error with XML, RSS, or WebRequests has occured
		/// </summary>
		Error			= 4
	}
	#endregion
}
