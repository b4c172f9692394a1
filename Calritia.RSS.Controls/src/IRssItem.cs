/*
 * Declares the get-only members an RSS item exposes: texts, link, enclosure strings, publish date
 * and image.
 */
using System;
using System.Drawing;

namespace Calritia.RSS 
{

	internal interface IRssItem
	{
		string Title {get;}
		string Description {get;}
		string DescriptionText {get;}
		string Link {get;}
		string[] Enclosures {get;}
		DateTime PublishDate {get;}
		Image AggregatorsImage {get;}
	}

}
