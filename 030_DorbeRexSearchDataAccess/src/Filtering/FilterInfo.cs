using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DorbeRex.Search.DataAccess.Filtering
{
	/// <summary>
	/// This class encapsulates filter conditions how to filter your object. 
	/// </summary>
	/// <typeparam name="T">The type that should be filtered.</typeparam>
	public class FilterInfo<T>
	{
		/// <summary>
		/// Initializes a new instance of the FilterInfo{T} class.
		/// </summary>
		/// <param name="field">A lambda expression describing which field should be filtered.</param>
		/// <param name="value">Value that the field should be filtered by. Must fit the type of the field. If you're using the overload to create a ValuesFilter, value should be an Array.</param>
		/// <param name="filterType">An enum value describing how the filter should be executed.</param>
		public FilterInfo(Expression<Func<T, object>> field, object value, FilterType filterType)
			: this(new[] { field }, value, filterType)
		{
		}

		/// <summary>
		/// Initializes a new instance of the FilterInfo{T} class.
		/// </summary>
		/// <param name="fields">A list of lambda expressions describing which fields should be filtered.</param>
		/// <param name="value">Value that the field should be filtered by. Must fit the type of the field. If you're using the overload to create a ValuesFilter, value should be an Array.</param>
		/// <param name="filterType">An enum value describing how the filter should be executed.</param>
		public FilterInfo(IEnumerable<Expression<Func<T, object>>> fields, object value, FilterType filterType)
		{
			if (fields == null || !fields.Any())
				throw new ArgumentException("Fields array must contain one or more elements", "fields");

			// Value is not checked against the field types; a mismatch only shows up when the
			// filter is applied.
			Fields = fields;
			Value = value;
			FilterType = filterType;
		}

		/// <summary>
		/// A list of lambda expressions describing which fields should be filtered.
		/// </summary>
		public IEnumerable<Expression<Func<T, object>>> Fields { get; set; }

		/// <summary>
		/// Value that the field should be filtered by. Must fit the type of the field. If you're using the overload to create a ValuesFilter, value should be an Array.
		/// </summary>
		public object Value { get; set; }

		/// <summary>
		/// An enum value describing how the filter should be executed.
		/// </summary>
		public FilterType FilterType { get; set; }
	}
}
