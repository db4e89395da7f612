namespace DorbeRex.Search.Service.Interfaces
{
	/// <summary>
	/// This structure is used for getting various items
	/// such as document types, meta tags that are available from a source system
	/// and returning as a string
	/// </summary>
	public class StringArrayReturn : ReturnInterface
	{
		/// <summary>
		/// This is null until assigned; the class gives no default array.
		/// </summary>
		public string[] values;
	}
}
