/*
 * Holds the settings for one query against a named index as plain settable members, with no logic
 * or validation.
 */
using System.Collections.Generic;

namespace RallaRen.AzureSearch.Indexing
{
	public class AzureIndexQuery
	{
		public string IndexName {get; set;}
		public string QueryText {get; set;}
		public int StartIndex {get;set;}

		public int Count {get;set;}

		public string Filter {get;set;}

		/// <summary>
		/// A public field rather than a property, like SelectFields, so it stays null unless a
		/// caller assigns a list.
		/// </summary>
		public List<string> Facets = null;

		public List<string> SelectFields = null;
		public List<string> OrderBy { get; set; }

		public List<string> HighlightFields { get;set;}

		public List<AzureIndexRefinerSpecificFilter> RefinerSpecificFilters { get;set;}

		public Dictionary<string, int> RefinerMinCounts {get;set;} 
		
		public bool UseSimpleSyntax { get; set; }

		public bool UseLuceneSyntax { get; set; }
	}
}
