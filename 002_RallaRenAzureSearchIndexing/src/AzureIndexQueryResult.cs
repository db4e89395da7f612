/*
 * Holds query output: each hit as a map from property name to value, plus facet result lists keyed
 * by string and a 64-bit total count.
 */
using System.Collections.Generic;

namespace RallaRen.AzureSearch.Indexing
{
	public class AzureIndexQueryResult
	{
		public Dictionary<string,object>  Properties {get;set;}
	}

	public class AzureIndexQueryResults
	{
		public List<AzureIndexQueryResult> Items { get; set; }

		public Dictionary<string,List<AzureIndexFacetResult>>  FacetResults {get;set;}

		public long TotalResultCount {get;set;}
	}
}
