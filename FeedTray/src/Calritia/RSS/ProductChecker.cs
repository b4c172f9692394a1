/*
 * Fetches each product's licence expiry from a server, sending Email and the running assembly
 * version, and caches parsed replies per product; IsLicensed compares that date with now.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

namespace Calritia.RSS
{
	internal static class ProductChecker
	{

		/// <summary>
		/// Only parsed replies are stored; a failed download caches nothing and is retried on the
		/// next call.
		/// </summary>
		static Dictionary <PRODUCT, DateTime> cache = new Dictionary <PRODUCT, DateTime> ( );

		public static string Email = "";
		public enum PRODUCT
		{
			FeedTray,
			FeedWrite,
			FeedWizard,
		}
		public static DateTime ProductExpiry (PRODUCT product)
		{
			if (!cache.ContainsKey (product))
			{
				string s = "";
				try
				{
					var wc = new WebClient ( );
					s = Encoding.Default.GetString (wc.DownloadData (new Uri ("http://www.licence-server.example/check.php?email=" + Uri.EscapeDataString (Email ?? "") + "&url=any&version=" + Assembly.GetExecutingAssembly ( ).GetName ( ).Version.ToString ( ) + "&app=" + product)));
				} catch (Exception)
				{
					// pretend its still valid
					return DateTime.MaxValue;
				}

				s = s.Replace ("<br>", "\n");
				string [] stuff = s.Split (new char [ ] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				DateTime d;
				// The second non-empty line of the reply, after each <br> becomes a newline, is
				// read as the expiry date.
				if (stuff.Length > 1 && DateTime.TryParse (stuff [ 1 ], out d))
					cache [ product ] = d;
				else
				{
					// Otherwise an expired notice is parsed from its first "20" onward, and any
					// other reply caches MinValue.
					if (s.StartsWith ("Licence Expired"))
						cache [ product ] = DateTime.Parse (s.Substring (s.IndexOf ("20")).Trim ( ));
					else
						cache [ product ] = DateTime.MinValue;
				}
			}
			return cache [ product ];
		}
		public static bool IsLicensed (PRODUCT product)
		{
			// MaxValue, which a failed download returns, counts as unlicensed.
			return ProductExpiry (product) != DateTime.MaxValue && ProductExpiry (product) > DateTime.Now;
		}


	}
}
