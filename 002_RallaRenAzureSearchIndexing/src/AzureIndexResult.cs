/*
 * Defines data holders for facet counts, with value and from/to range variants, a per-field facet
 * and filter pair, and a per-key success flag with messages.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.AzureSearch.Indexing
{
	public class AzureIndexFacetResult
	{
		public long Count {get;set;}
		public Type FieldType {get;set;}
	}

	public class AzureIndexFacetValueResult : AzureIndexFacetResult
	{
		public string Value {get;set;}
	}

	public class AzureIndexFacetRangeResult : AzureIndexFacetResult
	{
		public string From {get;set;}
		public string To {get;set;}
	}

	public class AzureIndexRefinerSpecificFilter
	{
		public string FieldName {get;set;}

		public string Facet {get;set;}
		public string Filter {get;set;}
	}

	public class AzureIndexResult
	{
		public string Key {get;set;}
		public bool Succeeded {get;set;}

		public string ErrorMessage {get;set;}

		/// <summary>
		/// This list has no initializer, so it stays null until it is assigned.
		/// </summary>
		public List<string> WarningMessages {get;set;}
	}
}
