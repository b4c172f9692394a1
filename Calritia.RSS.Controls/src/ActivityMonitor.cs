/*
 * Constructing an ActivityMonitor sends one HTTP GET whose query string joins product, email and
 * user, and the reply is collected asynchronously in Request_Updated without being read.
 */
using System;
using System.Timers;
using System.IO;
using System.Net;

/*
 * Class to monitor the number and frequency of use per company.
 */
namespace Calritia.RSS 
{ 
	internal sealed class ActivityMonitor 
	{ 
	    WebRequest request; 
	 
	    internal ActivityMonitor(string product, string email, string user) 
	    { 
		request = WebRequest.Create( 
			    "http://www.calritia.example/log.php?product="+
			    product+"&email="+email+"&user="+user);
		request.BeginGetResponse(new AsyncCallback(Request_Updated), this); 
	    } 
 
	    void Request_Updated(IAsyncResult ar) 
	    { 
		WebResponse response = null;
		try
		{
			// Any failure in completing the request, such as no network, is swallowed here.
			response = request.EndGetResponse(ar);
		}
		catch(Exception)
		{
			// no response
		} 
	    } 
	} 
} 
