/*
 * Builds and checks licence requests and sets up registry keys. CheckLicence sends the email, URL
 * and app name to a remote check page and returns at once. Request_Updated later runs on the
 * response callback: it hashes the same three values with the current UTC date and compares the
 * reply with that hash, then reports through the caller's handler. The pending WebRequest sits in
 * an instance field between these two calls. Hash and FindOrCreateKey are static and stand alone.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Net;
using System.IO;

namespace Calritia
{
	internal delegate void RequestResponseHandler(object sender, string message);
	internal sealed class Utils
	{
		private WebRequest request;
		public Utils()
		{
		}
		/// <summary>
		/// Returns the MACAddress of the first adapter, in the order the WMI Win32_NetworkAdapter
		/// query yields them, that has one. Returns an empty string when no adapter has one.
		/// </summary>
		public static string GetMACAddress()
		{
			ManagementObjectCollection mObjects;
			ManagementObjectSearcher mSearcher=new ManagementObjectSearcher("Select * from Win32_NetworkAdapter");
			mObjects=mSearcher.Get();
			foreach (ManagementObject mManage in mObjects) 
			{
				object addr=mManage["MACAddress"];
				if (addr!=null) return addr.ToString();
			}
			return "";
		}
		/// <summary>
		/// Takes the MD5 of the ASCII bytes of data and returns 32 upper-case hex digits. The ASCII
		/// encoder turns characters outside ASCII into '?' before hashing.
		/// </summary>
		public static string Hash(string data)
		{
			MD5CryptoServiceProvider md5=new MD5CryptoServiceProvider();
			byte[] hash=md5.ComputeHash(Encoding.ASCII.GetBytes(data));
			return BytesToHex(hash);
		}
		private static string BytesToHex(byte[] hash)
		{                    
			// X2 turns each byte into exactly two digits, so 0x0A gives "0A" and the builder's
			// capacity is exact.
			StringBuilder sb = new StringBuilder(hash.Length * 2);            
			for(int i=0;i<hash.Length;i++)        
				sb.Append(hash[i].ToString("X2"));  
			return sb.ToString();
		}
		/// <summary>
		/// Opens path under parent for writing, creating missing levels one at a time. For example,
		/// "A\B\C" with only A present fails the full open, takes "A" and recurses with "B\C",
		/// which creates B and then recurses with "C", which creates C.
		/// </summary>
		internal static RegistryKey FindOrCreateKey(RegistryKey parent, string path)
		{
			RegistryKey ret=parent.OpenSubKey(path,true);
			if (ret!=null) return ret;
			string first=path;
			string rest="";
			// The search starts at index 1, so a leading backslash stays inside the first segment
			// instead of splitting off an empty name.
			int idx=path.IndexOf("\\",1);
			if (idx>=0)
			{
				first=path.Substring(0,idx);
				rest=path.Substring(idx+1);
			}
			ret=parent.OpenSubKey(first,true);
			if (ret==null) ret=parent.CreateSubKey(first);
			if (rest!="") ret=FindOrCreateKey(ret,rest);
			return ret;
		}
		internal void CheckLicence(RequestResponseHandler licenceChecked,string email,string url,string app)
		{
			request=WebRequest.Create(@"http://www.calritia.example/check.php"+"?email="+email+"&url="+url+"&app="+app);
			// The state carries the handler and all three inputs, so the callback can rebuild the
			// expected hash without reading fields.
			request.BeginGetResponse(new AsyncCallback(Request_Updated),new REQ_ARGS(licenceChecked,email,url,app));
		}
		private void Request_Updated(IAsyncResult ar)
		{
			WebResponse response=null;
			REQ_ARGS args=(REQ_ARGS)ar.AsyncState;
			string reply="";
			try 
			{
				response=request.EndGetResponse(ar);
				StreamReader srdr=new StreamReader(response.GetResponseStream(),Encoding.GetEncoding(1252));
				reply=srdr.ReadToEnd();
				srdr.Close();
			}
			catch (Exception e) //Internet connection probably not working
			{
				// When the network or the read fails, the exception message goes to the handler if
				// one was given, and the hash check is skipped.
				if (args.callback!=null) args.callback(this,e.Message);
				return;
			}
			finally
			{
				// Runs on every outcome, after EndGetResponse has used the request.
				request=null;
			}
			
			// The month abbreviation follows the current culture. The expected reply is the MD5 of
			// email+url+app+date, upper-cased and padded with '*' to 256 characters.
			string cvtdate=DateTime.Now.ToUniversalTime().ToString("dd MMM yyyy");
			string uncvt=args.email+args.url+args.app+cvtdate;
			string cvt=Hash((uncvt).ToUpper().PadRight(256,'*'));
			// The reply must match exactly, including case and any trailing whitespace.
			if (reply==cvt) args.callback(this,"OK");
			else
			{
				// A reply that contains a space is passed on as a message. The not-licensed
				// message follows it, so the handler gets two calls in that case.
				if (reply.IndexOf(" ")>-1)
				{
					args.callback(this,reply);
				}
				args.callback(this,"'"+args.url+"' is not licensed for "+args.app);
			}
		}
		/// <summary>
		/// Async state for one licence request. It is boxed through BeginGetResponse and unboxed in
		/// Request_Updated.
		/// </summary>
		private struct REQ_ARGS
		{
			public RequestResponseHandler callback;
			public string email;
			public string url;
			public string app;
			public REQ_ARGS(RequestResponseHandler callback,string email,string url,string app)
			{
				this.callback=callback;
				this.email=email;
				this.url=url;
				this.app=app;
			}
		}
	}
	
	
	internal enum LICENCE_STATUS {Not=0,Wrong=1,OK=2}
	
}
