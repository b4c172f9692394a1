using System.Drawing;

namespace Calritia.RSS
{
	/// <summary>
	/// Represents an downloadable file attachement i.e. Media/MP3 file
	/// </summary>
	internal interface INewsEnclosure
	{
		string URL
		{
			get;
		}

		/// <summary>
		/// Size in bytes, held as long so files larger than 2 GB fit.
		/// </summary>
		long Size
		{
			get;
		}

		string MediaType
		{
			get;
		}
	}
}
