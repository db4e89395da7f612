namespace DorbeRex.Search.DataAccess.Filtering
{
	/// <summary>
	/// Result of a paged query in DataAccess.
	/// </summary>
	/// <typeparam name="T">The type of the object in the result.</typeparam>
	public class ResultPage<T>
	{
		/// <summary>
		/// Initializes a new instance of the ResultPage{T} class.
		/// </summary>
		/// <param name="items">The items in the result page.</param>
		/// <param name="currentPage">Information about the current page.</param>
		/// <param name="previousPageStartPosition">The start position for the previous page.</param>
		/// <param name="nextPageStartPosition">The start position for the next page.</param>
		internal ResultPage(T[] items, PageInfo currentPage, string previousPageStartPosition, string nextPageStartPosition)
		{
			Items = items;
			CurrentPage = currentPage;
			PreviousPageStartPosition = previousPageStartPosition;
			NextPageStartPosition = nextPageStartPosition;
		}

		/// <summary>
		/// Gets the items in the result page.
		/// </summary>
		public T[] Items { get; private set; }

		/// <summary>
		/// Information about the current page.
		/// </summary>
		public PageInfo CurrentPage { get; private set; }

		/// <summary>
		/// The start position for the next page. Will be null when the current page is the last page.
		/// </summary>
		public string NextPageStartPosition { get; private set; }

		/// <summary>
		/// The start position for the previous page. Will be null when the current page is the first page.
		/// </summary>
		public string PreviousPageStartPosition { get; private set; }

		/// <summary>
		/// Indicates whether this page is the first page in the data set.
		/// </summary>
		public bool IsFirstPage { get { return CurrentPage.PageStartPosition == null; } }

		/// <summary>
		/// Indicates whether this page is the last page in the data set.
		/// </summary>
		public bool IsLastPage { get { return NextPageStartPosition == null; } }
	}
}
