/*
 * The contract the menu uses to reach one feed. Update refreshes the feed, the string arrays give
 * item titles in full or by category, and the indexer looks up an item by title. StatusChanged and
 * Status report how the fetch is going.
 */
using System.Drawing;

namespace Calritia.RSS
{
	internal interface IRssAggregator
	{
		void Update();
		string URL {get;}
		string ChannelTitle {get;}
		string ChannelDescription {get;}
		string[] Categories {get;}
		string[] UnreadCategories {get;}
		string[] ItemsInCategory(string category);
		string[] UnreadItemsInCategory(string category);
		string[] Items {get;}
		string[] UnreadItems {get;}
		IRssItem this[string title] {get;}
		string ImageURL {get;}
		System.Drawing.Image Image {get;}
		bool MarkItemAsRead(string itemName,bool isRead);
		void MarkAllAsRead();
		bool IsRead(string itemName);
		bool IsAnyInCategoryUnread(string catName);
		event StatusChangedHandler StatusChanged;
		REQUEST_STATUS Status {get;}
		bool WaitingForImage {get;}
		bool IsRestricted {get;set;}
	}
}
