/*
 * Lists four notification styles, from none to a ticker.
 */
namespace FeedTray
{
	public enum FeedTrayNotificationMode
	{
		None,
		Flash,
		Popup,
		Ticker
	}
}
