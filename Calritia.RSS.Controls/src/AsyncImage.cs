using System;
using System.Drawing;
using System.IO;

namespace Calritia.RSS
{
	/// <summary>
	/// WebData that loads its data asynchronously
	/// </summary>
	/// <remarks>See <see cref="Calritia.RSS.IAsyncWebObject"/></remarks>
	internal class AsyncImage : AsyncWebObject
	{
		#region Members

		private Image _img;
		#endregion

		#region AsyncWebObject members

		/// <summary>
		/// Exceptions from a bad or non-image stream are only logged, leaving Image null.
		/// </summary>
		protected override void ObjectSource(Stream data)
		{
			try
			{
				// Data arriving in any other status is ignored. The image reads from a copy,
				// because it needs its stream for as long as it lives and the response stream is
				// closed after this call.
				if (Status == WebStatus.Retrieved)
				{
					MemoryStream copy = new MemoryStream();
					data.CopyTo(copy);
					_img = Image.FromStream(copy);
				}
			}
			catch (System.Exception e)
			{
				Debugger.WriteLine(e.ToString());
			}
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Return image if retrieved otherwise null
		/// </summary>
		public Image Image
		{
			get { return _img; }
			set { _img = value; }
		}
		#endregion

	}
}
