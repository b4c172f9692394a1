using System.IO;
namespace Calritia.RSS
{
	/// <summary>
	/// Represents a text file downloaded from the internet
	/// </summary>
	internal class AsyncTextfile : AsyncWebObject
	{
		string _txt;
		/// <summary>
		/// User-defined object tag
		/// </summary>
		public object Tag;

		/// <summary>
		/// Handler for object retrieved
		/// </summary>
		/// <param name="data"></param>
		
		protected override void ObjectSource(Stream data)
		{
			// Only a successful response is read. After an error the stream is null and Text stays
			// null.
			switch(Status)
			{
				case WebStatus.NotRetrieved:
					break;
				case WebStatus.Retrieving:
					break;
				case WebStatus.Retrieved:
					StreamReader s = new StreamReader(data);
					_txt = s.ReadToEnd();
					s.Close();
					break;
				case WebStatus.Error:
					break;
			}
		}

		/// <summary>
		/// Returns the text of the file
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Text;
		}

		public string Text
		{
			get
			{
				return _txt;
			}
		}
	}
}
