using System;
using System.Linq.Expressions;

namespace DorbeRex.Search.DataAccess.Filtering
{
	/// <summary>
	/// This class encapsulates sorting conditions describing the field that should be sorted by and also in which order.
	/// </summary>
	/// <typeparam name="T">The type that should be sorted.</typeparam>
	public class SortInfo<T>
	{
		/// <summary>
		/// Initializes a new instance of the SortInfo{T} class.
		/// </summary>
		/// <param name="field">A lamdba expression describing which field should be sorted by.</param>
		/// <param name="sortOrder">An enum describing in which order the sort should be executed.</param>
		public SortInfo(Expression<Func<T, object>> field, SortOrder sortOrder)
		{
			Field = field;
			SortOrder = sortOrder;
		}

		/// <summary>
		/// Lamdba expression describing which field should be sorted by.
		/// </summary>
		public Expression<Func<T, object>> Field { get; set; }

		/// <summary>
		/// An enum describing in which order the sort should be executed.
		/// </summary>
		public SortOrder SortOrder { get; set; }
	}
}
