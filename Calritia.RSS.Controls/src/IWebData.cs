using System;

namespace Calritia.RSS
{
	/// <summary>
	/// Status of data retrieved from web
	/// </summary>
	internal enum WebStatus
	{
		/// <summary>
		/// Error is set apart at 99 so new progress states can be added in between without
		/// renumbering.
		/// </summary>
		NotRetrieved = 0,
		Retrieving,
		Retrieved,
		Error = 99
	}

	/// <summary>
	/// Base interface for all Calritia.RSS object/interfaces that require some sort of Web access
	/// </summary>
	internal interface IAsyncWebObject
	{
		#region Properties

		/// <summary>
		/// Source URL to find data
		/// </summary>
		string URL
		{
			get;
			set;
		}

		/// <summary>
		/// Status of retrieved data from Web
		/// </summary>
		WebStatus Status
		{
			get;
		}
		#endregion

		#region Methods

		/// <summary>
		/// (Asynchronously) start Retrieving data from the URL
		/// </summary>
		void Retrieve();

		/// <summary>
		/// (Asynchronously) start Retrieving data from specific URI
		/// </summary>
		/// <param name="url">URL to retrieve data from</param>
		void Retrieve(string url);

		/// <summary>
		/// (Asynchronously) start retrieving data from specific URI and call a function when it is done
		/// </summary>
		/// <param name="url">URL to retrieve data from</param>
		/// <param name="onRetrieved">delegate function to call after retrieved</param>
		void Retrieve(string url, EventHandler onRetrieved);

		/// <summary>
		/// Raised once retrieval finishes.
		/// </summary>
		event EventHandler ObjectRetrieved;
		#endregion
	}
}
