/*
 * Keeps the feed reader's settings in the registry under one key in the current user's hive. Each
 * subkey name is a feed URL, and options are string values read with an empty default. RssKey
 * opens that key for writing on every access and creates any missing level first.
 */
using System;
using Microsoft.Win32;
namespace Calritia.RSS
{
	internal sealed class RssUtils
	{
		internal const string CALRITIA_NEWS="http://www.calritia.example/calritia.xml";
		public static string[] Feeds
		{
			get
			{
				// The built-in news feed is added back whenever it is missing, so removing it
				// lasts only until the next read of Feeds.
				if (Array.IndexOf(RssKey.GetSubKeyNames(),CALRITIA_NEWS)<0) RssKey.CreateSubKey(CALRITIA_NEWS);
				return RssKey.GetSubKeyNames();
			}
		}
		public static void RemoveFeed(string url)
		{
			RssKey.DeleteSubKey(url);
		}
		internal static RegistryKey RssKey
		{
			get 
			{
				RegistryKey ret=Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Calritia\RssAggregator",true);
				if (ret==null)
				{
					ret=Registry.CurrentUser.OpenSubKey("SOFTWARE",true);
					if (Array.IndexOf(ret.GetSubKeyNames(),"Calritia")<0) ret.CreateSubKey("Calritia");
					ret=ret.OpenSubKey("Calritia",true);
					if (Array.IndexOf(ret.GetSubKeyNames(),"RssAggregator")<0) ret.CreateSubKey("RssAggregator");
					ret=ret.OpenSubKey("RssAggregator",true);
				}			
				return ret;
			}
		}
		internal static string GetOption(string name)
		{
			// A missing option reads as "", so callers compare with "1" to test whether it is on.
			return RssKey.GetValue(name,"").ToString();
		}
		internal static void SetOption(string name,string value)
		{
			RssKey.SetValue(name,value);
		}
	}
}
