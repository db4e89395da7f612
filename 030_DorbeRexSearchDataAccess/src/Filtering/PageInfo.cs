namespace DorbeRex.Search.DataAccess.Filtering
{
	/// <summary>
	/// PageInfo is used to decide the size of paged result when using the filter method. 
	/// </summary>
	public class PageInfo
	{
		/// <summary>
		/// Initializes a new instance of the PageInfo class.
		/// </summary>
		/// <param name="pageSize">The size of one page.</param>
		/// <param name="pageStartPosition">
		/// The start position the result page should start at. 
		/// Each page contains a NextPageStartPosition and a PreviousPageStartPosition. 
		/// This allows you to fetch a page from a specific point. 
		/// The values provided should correspond with the page size and n * pageSize.
		/// </param>
		public PageInfo(uint pageSize, string pageStartPosition = null)
		{
			PageSize = pageSize;
			PageStartPosition = pageStartPosition;
		}

		/// <summary>
		/// Gets or sets the size of one page.
		/// </summary>
		public uint PageSize { get; set; }

		/// <summary>
		/// The start position the result page should start at. 
		/// Each page contains a NextPageStartPosition and a PreviousPageStartPosition.
		/// This allows you to fetch a page from a specific point. 
		/// The values provided should correspond with the page size and n * pageSize.
		/// </summary>
		public string PageStartPosition { get; set; }
	}
}
